// Stand-in for the Photon Chat client: it talks to the chat relay (ChatRelay.cs) over TCP at the
// host:port in the setting CHAT_SERVER, by default localhost and the relay's default port.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

namespace ExitGames.Client.Photon.Chat
{
  public interface IChatClientListener
  {
    void DebugReturn(DebugLevel level, string message);
    void OnChatStateChange(ChatState state);
    void OnConnected();
    void OnDisconnected();
    void OnGetMessages(string channelName, string[] senders, object[] messages);
    void OnPrivateMessage(string sender, object message, string channelName);
    void OnSubscribed(string[] channels, bool[] results);
    void OnUnsubscribed(string[] channels);
    void OnStatusUpdate(string user, int status, bool gotMessage, object message);
  }

  public enum ChatState { Connecting, Connected, Disconnected }

  public static class ChatUserStatus
  {
    public const int Online = 2;
  }

  // One line of JSON on the wire between a client and the relay.
  public class ChatFrame
  {
    public string op;
    public string user;
    public string channel;
    public string text;
    public string[] channels;
    public int status;
  }

  public class ChatClient
  {
    readonly IChatClientListener listener;
    // Filled by the reader thread, handed to the listener by Service on the caller's thread.
    readonly ConcurrentQueue<Action> arrived = new ConcurrentQueue<Action>();
    readonly object sendLock = new object();
    TcpClient connection;
    string userId;
    StreamWriter writer;

    public ChatClient(IChatClientListener listener) { this.listener = listener; }

    public bool CanChat { get; private set; }
    public readonly HashSet<string> PublicChannels = new HashSet<string>();

    // Drops any earlier connection and connects again in the background.
    public bool Connect(string userId)
    {
      lock (sendLock)
      {
        connection?.Close();
        connection = new TcpClient();
        writer = null;
      }
      this.userId = userId;
      CanChat = false;
      PublicChannels.Clear();
      var tcp = connection;
      new Thread(() => Receive(tcp)) { IsBackground = true }.Start();
      listener.OnChatStateChange(ChatState.Connecting);
      return true;
    }

    void Receive(TcpClient tcp)
    {
      string error = "connection closed";
      try
      {
        var server = (Environment.GetEnvironmentVariable("CHAT_SERVER") ?? "localhost:" + ChatRelay.DefaultPort).Split(':');
        tcp.Connect(server[0], int.Parse(server[1]));
        lock (sendLock)
        {
          if (tcp != connection)
            return;
          writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
        }
        Send(new ChatFrame { op = "hello", user = userId });
        var reader = new StreamReader(tcp.GetStream());
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          var frame = JsonConvert.DeserializeObject<ChatFrame>(line);
          arrived.Enqueue(() => { if (tcp == connection) Dispatch(frame); });
        }
      }
      catch (Exception e)
      {
        // A refused, lost or replaced connection ends here, whatever the socket threw.
        error = e.Message;
      }
      arrived.Enqueue(() =>
      {
        if (tcp != connection)
          return;
        lock (sendLock) writer = null;
        tcp.Close();
        CanChat = false;
        PublicChannels.Clear();
        listener.DebugReturn(DebugLevel.ERROR, error);
        listener.OnChatStateChange(ChatState.Disconnected);
        listener.OnDisconnected();
      });
    }

    void Dispatch(ChatFrame frame)
    {
      switch (frame.op)
      {
      case "welcome":
        CanChat = true;
        listener.OnChatStateChange(ChatState.Connected);
        listener.OnConnected();
        break;
      case "subscribed":
        PublicChannels.UnionWith(frame.channels);
        listener.OnSubscribed(frame.channels, Array.ConvertAll(frame.channels, channel => true));
        break;
      case "unsubscribed":
        listener.OnUnsubscribed(frame.channels);
        break;
      case "message":
        listener.OnGetMessages(frame.channel, new[] { frame.user }, new object[] { frame.text });
        break;
      case "private":
        listener.OnPrivateMessage(frame.user, frame.text, frame.channel);
        break;
      }
    }

    // Hands what has arrived to the listener; call it every frame.
    public void Service()
    {
      while (arrived.TryDequeue(out var action))
        action();
    }

    public bool Subscribe(string[] channels)
    {
      return Send(new ChatFrame { op = "subscribe", channels = channels });
    }

    public bool Unsubscribe(string[] channels)
    {
      PublicChannels.ExceptWith(channels);
      return Send(new ChatFrame { op = "unsubscribe", channels = channels });
    }

    public bool PublishMessage(string channelName, string message)
    {
      return Send(new ChatFrame { op = "publish", channel = channelName, text = message });
    }

    public bool SendPrivateMessage(string target, string message)
    {
      return Send(new ChatFrame { op = "private", user = target, text = message });
    }

    public bool SetOnlineStatus(int status, string message)
    {
      return Send(new ChatFrame { op = "status", status = status, text = message });
    }

    // Safe from any thread; false when not connected.
    bool Send(ChatFrame frame)
    {
      lock (sendLock)
      {
        if (writer == null || (CanChat == false && frame.op != "hello"))
          return false;
        try
        {
          writer.WriteLine(JsonConvert.SerializeObject(frame));
          return true;
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
          return false;
        }
      }
    }
  }
}

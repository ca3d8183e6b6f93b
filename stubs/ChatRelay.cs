// Stands in for the Photon Chat cloud: a relay on loopback between ChatClients. It keeps users by
// id, channel subscriptions and each user's last status; channel messages go to every subscriber,
// the sender too, and private messages to the target. Run: dotnet run --project stubs [port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon.Chat;
using Newtonsoft.Json;

public class ChatRelay : IDisposable
{
  public const int DefaultPort = 5100;

  class Peer
  {
    public TcpClient tcp;
    public StreamWriter writer;
    public string user;
    public readonly HashSet<string> channels = new HashSet<string>();
  }

  readonly TcpListener listener;
  readonly List<Peer> peers = new List<Peer>();
  readonly Dictionary<string, ChatFrame> statuses = new Dictionary<string, ChatFrame>();

  public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

  // Port 0 takes a free port.
  public ChatRelay(int port)
  {
    listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    new Thread(Accept) { IsBackground = true }.Start();
  }

  static void Main(string[] args)
  {
    using (var relay = new ChatRelay(args.Length > 0 ? int.Parse(args[0]) : DefaultPort))
    {
      Console.WriteLine("Chat relay listening on 127.0.0.1:" + relay.Port);
      Thread.Sleep(Timeout.Infinite);
    }
  }

  void Accept()
  {
    try
    {
      while (true)
      {
        var tcp = listener.AcceptTcpClient();
        new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
      }
    }
    catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { }
  }

  void Serve(TcpClient tcp)
  {
    var peer = new Peer { tcp = tcp, writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true } };
    lock (peers) peers.Add(peer);
    try
    {
      var reader = new StreamReader(tcp.GetStream());
      string line;
      while ((line = reader.ReadLine()) != null)
        Handle(peer, JsonConvert.DeserializeObject<ChatFrame>(line));
    }
    catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
    // A closed connection leaves its channels with it.
    lock (peers) peers.Remove(peer);
    tcp.Close();
  }

  void Handle(Peer peer, ChatFrame frame)
  {
    lock (peers)
    {
      switch (frame.op)
      {
      case "hello":
        peer.user = frame.user;
        Write(peer, new ChatFrame { op = "welcome" });
        break;
      case "subscribe":
        peer.channels.UnionWith(frame.channels);
        Write(peer, new ChatFrame { op = "subscribed", channels = frame.channels });
        break;
      case "unsubscribe":
        peer.channels.ExceptWith(frame.channels);
        Write(peer, new ChatFrame { op = "unsubscribed", channels = frame.channels });
        break;
      case "publish":
        foreach (var other in peers)
        {
          if (other.channels.Contains(frame.channel))
            Write(other, new ChatFrame { op = "message", user = peer.user, channel = frame.channel, text = frame.text });
        }
        break;
      case "private":
        foreach (var other in peers)
        {
          if (other.user == frame.user)
            Write(other, new ChatFrame { op = "private", user = peer.user, channel = peer.user + ":" + frame.user, text = frame.text });
        }
        break;
      case "status":
        statuses[peer.user] = frame;
        break;
      }
    }
  }

  static void Write(Peer peer, ChatFrame frame)
  {
    try { peer.writer.WriteLine(JsonConvert.SerializeObject(frame)); }
    catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
  }

  public void Dispose()
  {
    listener.Stop();
    lock (peers)
    {
      foreach (var peer in peers)
        peer.tcp.Close();
    }
  }
}

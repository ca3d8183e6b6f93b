/*
 * Gives each test a fresh scene and its own chat relay, plus scripted lobby members and a PUN
 * callback counter. A test calls StartGame to build the player's scene and adds Member connections
 * that subscribe to a lobby channel. It then drives everything through Run, which advances game
 * time in 0.1 s frames and services every member, so their heartbeats go out and incoming messages
 * are recorded. Heard and InLobbyWith wrap Run with conditions on what members received or what
 * the menu shows. Tests run one at a time because they share the scene, PhotonNetwork's static
 * state and the CHAT_SERVER environment variable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.Chat;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Another lobby member: a plain chat connection that sends what a member sends.
class Member : IChatClientListener
{
  public readonly string id;
  public readonly string lobbyId;
  public readonly ChatClient chat;
  // Sent every game second while set
  public LobbyManager.LobbyUpdateMessage heartbeat;
  /// <summary>
  /// Starts at zero, so the first heartbeat goes out on the first Service after the channel is
  /// subscribed.
  /// </summary>
  float nextHeartbeat;
  public readonly List<LobbyManager.LobbyUpdateMessage> updates = new List<LobbyManager.LobbyUpdateMessage>();
  public readonly List<string> texts = new List<string>();
  public readonly List<string> privateMessages = new List<string>();

  public Member(string id, string lobbyId)
  {
    this.id = id;
    this.lobbyId = lobbyId;
    // The default heartbeat announces this member in lobbyId; the channel itself is subscribed
    // later, in OnConnected.
    heartbeat = Update(id, lobbyId);
    chat = new ChatClient(this);
    chat.Connect(id);
  }

  public static LobbyManager.LobbyUpdateMessage Update(string playerId, string lobbyId)
  {
    // Every update built here claims capacity 4 and a display name of "Name" plus the id, e.g.
    // "NameCCC", which the menu assertions expect.
    return new LobbyManager.LobbyUpdateMessage { id = lobbyId, capacity = 4, playerInfo = new LobbyManager.PlayerInfo { id = playerId, name = "Name" + playerId } };
  }

  public bool Subscribed { get { return chat.PublicChannels.Contains(lobbyId); } }

  public void Send(LobbyManager.LobbyUpdateMessage message)
  {
    chat.PublishMessage(lobbyId, JsonUtility.ToJson(message));
  }

  public void Service()
  {
    chat.Service();
    if (heartbeat != null && Subscribed && Time.time >= nextHeartbeat)
    {
      Send(heartbeat);
      nextHeartbeat = Time.time + 1;
    }
  }

  public void OnConnected() { chat.Subscribe(new[] { lobbyId }); }

  public void OnGetMessages(string channelName, string[] senders, object[] messages)
  {
    for (int i = 0; i < senders.Length; ++i)
    {
      // Skips this member's own messages, so updates and texts hold only what others sent.
      if (senders[i] == id)
        continue;
      try { updates.Add(JsonUtility.FromJson<LobbyManager.LobbyUpdateMessage>((string)messages[i])); }
      catch (Newtonsoft.Json.JsonException) { texts.Add((string)messages[i]); }
    }
  }

  public void OnPrivateMessage(string sender, object message, string channelName) { privateMessages.Add((string)message); }
  public void DebugReturn(DebugLevel level, string message) { }
  public void OnChatStateChange(ChatState state) { }
  public void OnDisconnected() { }
  public void OnSubscribed(string[] channels, bool[] results) { }
  public void OnUnsubscribed(string[] channels) { }
  public void OnStatusUpdate(string user, int status, bool gotMessage, object message) { }
}

// Counts what PUN reports, as the game scene would see it.
class RoomRecorder : Photon.PunBehaviour
{
  public int joined;
  public int randomJoinsFailed;
  public override void OnJoinedRoom() { joined++; }
  public override void OnPhotonRandomJoinFailed(object[] codeAndMsg) { randomJoinsFailed++; }
}

// A clean scene and a relay of its own for each test.
public abstract class SceneTest : IDisposable
{
  protected const string Me = "BBB";
  protected const string Code = "AB2CDE3";
  protected readonly ChatRelay relay = new ChatRelay(0);
  readonly List<Member> members = new List<Member>();
  protected LobbyManager lobby;
  protected GameLobbyMenu menu;
  internal RoomRecorder recorder;

  protected SceneTest()
  {
    // Removes objects left by an earlier test so each test builds its scene from nothing.
    foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
      UnityEngine.Object.Destroy(behaviour.gameObject);
    if (PhotonNetwork.room != null)
      PhotonNetwork.LeaveRoom();
    LobbyManager.SetOnJoinedGameAction(null);
    // Points the chat connection at this test's relay; ChatNotReachedWithinTwoSecondsFails
    // overwrites it with a silent port.
    Environment.SetEnvironmentVariable("CHAT_SERVER", "127.0.0.1:" + relay.Port);
  }

  public void Dispose() { relay.Dispose(); }

  protected void StartGame(bool waitForChat = true)
  {
    lobby = Scene.Build(Me, "Me");
    Scene.Start(lobby);
    menu = UnityEngine.Object.FindObjectsOfType<GameLobbyMenu>()[0];
    recorder = new GameObject("Recorder").AddComponent<RoomRecorder>();
    // Tests that expect chat to fail pass false, since CanChat would not become true for them.
    if (waitForChat)
      Assert.True(Run(1, () => NetworkManagerWiz.Instance().CanChat()));
  }

  // Frames of 0.1 s game time, with a short sleep so the relay's messages arrive; true once done.
  protected bool Run(float seconds, Func<bool> done = null)
  {
    // Float steps make the frame count approximate: Run(1) gives about ten frames, Run(0.5f) about
    // five.
    for (float time = 0; time < seconds; time += 0.1f)
    {
      Engine.Frame(0.1f);
      foreach (var member in members)
        member.Service();
      if (done != null && done())
        return true;
      Thread.Sleep(10);
    }
    // Without a condition the run always counts as done; with a condition that never held it
    // returns false.
    return done == null;
  }

  internal Member AddMember(string id, string lobbyId = Code)
  {
    var member = new Member(id, lobbyId);
    members.Add(member);
    // Waits for the subscription so the member's heartbeats already reach the lobby before the
    // player joins it.
    Assert.True(Run(1, () => member.Subscribed));
    return member;
  }

  // The player in lobby Code with the given members, once it shows them all.
  internal Member[] InLobbyWith(params string[] memberIds)
  {
    StartGame();
    var added = Array.ConvertAll(memberIds, id => AddMember(id));
    lobby.TryGameLobby(Code);
    // For a single member "CCC" this waits for text beginning "2/", the member plus the player.
    Assert.True(Run(4, () => menu.playersText.text?.StartsWith((memberIds.Length + 1) + "/") == true));
    return added;
  }

  internal bool Heard(Member member, Func<LobbyManager.LobbyUpdateMessage, bool> match, float seconds = 3)
  {
    // Looks at every update received since the last Clear, so earlier matches count too; tests
    // clear the list when they need a fresh one.
    return Run(seconds, () => member.updates.Exists(update => update.playerInfo.id == Me && match(update)));
  }

  protected static NetworkManagerWiz.FriendStatus Friend(string lobbyId, bool isOnline = true)
  {
    var info = new LobbyManager.GameLobbyInfo("Friend", lobbyId, 4, 1, false, false);
    // Only the online flag and the lobby id vary, which is what InMyLobby is checked against.
    return new NetworkManagerWiz.FriendStatus(isOnline, "CCC", "Friend", info, null, false, string.Empty);
  }
}

using System.Linq;
using UnityEngine;
using ExitGames.Client.Photon.Chat;

// The game's link to Photon: chat for lobbies and invites, PUN for the games themselves.
public class NetworkManagerWiz : Photon.PunBehaviour
{
  private static NetworkManagerWiz _instance = null;
  public static NetworkManagerWiz Instance() { return _instance; }

  // Set by LobbyManager.Start; it listens to chat.
  public LobbyManager lobbyManager;

  ChatClient chatClient;
  // The flag JoinRandomGame was called with, handed on when no room is open.
  bool randomGameBotsOnly;

  void Awake()
  {
    DontDestroyOnLoad(this.gameObject);
    _instance = this;
    PhotonNetwork.player.NickName = PlayerPrefs.GetString("playerName");
  }

  void Update()
  {
    // Chat connects as soon as there is a listener, so a player in no lobby still gets invites.
    if (chatClient == null && lobbyManager != null)
      Connect_Chat();
    if (chatClient != null)
      chatClient.Service();
  }

  public void Connect_Chat()
  {
    if (chatClient == null)
      chatClient = new ChatClient(lobbyManager);
    chatClient.Connect(PlayerPrefs.GetString("friendId"));
  }

  public bool CanChat()
  {
    return chatClient != null && chatClient.CanChat;
  }

  public void JoinGameLobby(string id)
  {
    if (chatClient != null)
      chatClient.Subscribe(new string[] { id });
  }

  public bool IsInGameLobby(string id)
  {
    return chatClient != null && chatClient.PublicChannels.Contains(id);
  }

  public void LeaveAllGameLobbies()
  {
    if (chatClient != null && chatClient.PublicChannels.Count > 0)
      chatClient.Unsubscribe(chatClient.PublicChannels.ToArray());
  }

  public bool PublishMessage(string channel, string text)
  {
    return chatClient != null && chatClient.PublishMessage(channel, text);
  }

  public bool SendPrivateMessage(string friendId, string text)
  {
    return chatClient != null && chatClient.SendPrivateMessage(friendId, text);
  }

  // Friends see the lobby we are in through our chat status; null means none.
  public void UpdateStatus(LobbyManager.GameLobbyInfo info)
  {
    if (chatClient != null)
      chatClient.SetOnlineStatus(ChatUserStatus.Online, info == null ? null : JsonUtility.ToJson(info));
  }

  public static bool IsInOfflineMode()
  {
    return PhotonNetwork.offlineMode;
  }

  // The lobby passes true when it is bots only; the flag is not read here.
  public void CreateGame(bool botsOnly)
  {
    PhotonNetwork.CreateRoom(null, LobbyManager.expectedUsers);
  }

  // Joins a random open room, or creates one when none is open.
  public void JoinRandomGame(bool botsOnly, MatchmakingMode mode)
  {
    randomGameBotsOnly = botsOnly;
    PhotonNetwork.JoinRandomRoom(mode, LobbyManager.expectedUsers);
  }

  public override void OnPhotonRandomJoinFailed(object[] codeAndMsg)
  {
    CreateGame(randomGameBotsOnly);
  }

  // A lobby member follows the host into its game: not hosting it, following the lobby. Neither flag
  // is read here.
  public void JoinGame(string gameName, bool hosting, bool followingLobby)
  {
    PhotonNetwork.JoinRoom(gameName, LobbyManager.expectedUsers);
  }

  // A friend's chat status as the lobby sees it.
  public class FriendStatus
  {
    public bool isOnline;
    public string displayName;
    public LobbyManager.GameLobbyInfo gameLobbyInfo;

    // The friend id, status message and its flag, and status text are not read by the lobby.
    public FriendStatus(bool isOnline, string friendId, string displayName, LobbyManager.GameLobbyInfo gameLobbyInfo, object statusMessage, bool gotStatusMessage, string statusText)
    {
      this.isOnline = isOnline;
      this.displayName = displayName;
      this.gameLobbyInfo = gameLobbyInfo;
    }
  }
}

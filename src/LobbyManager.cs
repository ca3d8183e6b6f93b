using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.Chat;

// Matchmaking switcher
public class LobbyManager : Photon.PunBehaviour, IChatClientListener
{
  private static LobbyManager _instance = null;
  public static LobbyManager Instance() { return _instance; }

  void Start()
  {
    DontDestroyOnLoad(this.gameObject);
    NetworkManagerWiz.Instance().lobbyManager = this;
    LobbyManager._instance = this;
  }

  void Update()
  {
    // The lobby is serviced every frame, so heartbeats, player culling and the matchmaking
    // countdown all run off Update and stop whenever currentGameLobby is null.
    if (currentGameLobby != null) currentGameLobby.Service();
  }

  // Check if the given friend is in my lobby
  public bool InMyLobby(NetworkManagerWiz.FriendStatus friendStatus)
  {
    // A friend counts as in our lobby only if both lobbies exist, the friend is online, and the
    // ids match exactly (ordinal, case-sensitive).
    if (currentGameLobby == null || friendStatus == null || friendStatus.gameLobbyInfo == null)
      return false;
    if (friendStatus.isOnline == false)
      return false;
    return String.Equals(currentGameLobby.id, friendStatus.gameLobbyInfo.id);
  }

  // Bottom panel
  [SerializeField]
  private GameLobbyMenu gameLobbyMenu;

  // The lobby we're currently in
  private GameLobby currentGameLobby;

  // OnConnected will be called once we're connected to chat
  private Action onConnected;

  // The lobby we were last in, if any. Used for reconnecting.
  string gameLobbyToRejoin;

  // NOTE: onJoinedGameAction is a hack that is meant to mark the game created by the LobbyManager. If you're in a game
  // and suddenly notice you are in a lobby, it means you're not ACTUALLY in a real game.
  static Action onJoinedGameAction;
  public static void SetOnJoinedGameAction(Action action) { onJoinedGameAction = action; }
  /// <summary>
  /// One-shot: the action is cleared after it runs, so a later room join does not repeat it.
  /// </summary>
  public static void ConsumeOnJoinedGameAction()
  {
    if (onJoinedGameAction != null)
    {
      onJoinedGameAction();
    }
    onJoinedGameAction = null;
  }

  // There is an exception where, when two clients create a game lobby at the same time with lobby management, two copies of the 
  // game are created for them. To encode unique channel names, the expected users is set by the client that sees the player
  // with the alphabetically lower client name. When the game is actually created, we check to verify we're connecting with the
  // right people, and if not, we leave and come back.
  public static string[] expectedUsers;
  public static void SetExpectedUsers(string[] expectedUsers)
  {
    LobbyManager.expectedUsers = expectedUsers;
  }
  public static void ClearExpectedUsers()
  {
    LobbyManager.expectedUsers = null;
  }
  public delegate bool onJoinedGameLobbyDelegate(string s);
  onJoinedGameLobbyDelegate onJoinedGameLobby;

  // Try to rejoin any game lobby we might have been in
  public void TryRejoin()
  {
    // A null or empty id means there is nothing to rejoin; passing it on would create a brand new
    // lobby instead.
    if (String.IsNullOrEmpty(gameLobbyToRejoin) == false)
    {
      TryGameLobby(gameLobbyToRejoin);
    }
  }

  // Create a game lobby
  public void CreateGameLobby()
  {
    TryGameLobby(null);
  }

  // Try to join/create the specified game lobby; can be null to create a new lobby
  public void TryGameLobby(string id = null, bool leaveIfEmpty = false)
  {
    // Lobbies can only be started from the start or character menu; the character menu is swapped
    // for the start menu first, and any other menu aborts with no UI change.
    switch (MenusManager.Instance().GetCurMenuType())
    {
      case MenuType.START:
        break;
      case MenuType.CHARACTER:
        MenusManager.Instance().OpenMenu(MenuType.START);
        break;
      default:
        return;
    }
    // Cleared here so a failed attempt does not leave a stale lobby for TryRejoin.
    gameLobbyToRejoin = null;
    gameLobbyMenu.OnGameLobbyShow();
    gameLobbyMenu.OnGameLobbyConnecting();
    gameLobbyMenu.OnGameLobbyMatchmakingChanged(null);
    // The join is deferred until chat is connected. Whichever comes first, OnConnected or the 2 s
    // timeout, runs it and nulls it, so it runs at most once.
    onConnected = () =>
    {
      CreateOrJoinGameLobby(id, leaveIfEmpty);
    };
    if (NetworkManagerWiz.Instance().CanChat())
    {
      onConnected();
      onConnected = null;
    }
    else
    {
      NetworkManagerWiz.Instance().Connect_Chat();
      StartCoroutine(Timeout(2.0f, () =>
      {
        if (NetworkManagerWiz.Instance().CanChat())
        {
          if (onConnected != null) onConnected ();
          onConnected = null;
        }
        else
        {
          onConnected = null;
          // Chat was still not connected after 2 s, so the attempt is reported as failed.
          gameLobbyMenu.OnGameLobbyFailed(Localizer.String("gr_297", false));
        }
      }));
    }
  }
  public void LeaveGameLobby(bool andMatchmaking)
  {
    // Clearing the expected users first keeps a later room join from checking against players of
    // the lobby we are leaving.
    LobbyManager.ClearExpectedUsers();
    if (currentGameLobby != null) currentGameLobby.Leave();
    currentGameLobby = null;
    NetworkManagerWiz.Instance().LeaveAllGameLobbies();
    gameLobbyMenu.OnGameLobbyHide(andMatchmaking);
    // A null status tells friends we are no longer in any lobby.
    NetworkManagerWiz.Instance().UpdateStatus(null);
  }

  public void ReadyUnready()
  {
    // Flips our own ready flag and broadcasts it straight away rather than waiting for the next
    // periodic update.
    if (currentGameLobby != null) currentGameLobby.Ready(!currentGameLobby.ready);
  }

  public void ToggleInviteOnly()
  {
    if (currentGameLobby != null) currentGameLobby.ToggleInviteOnly();
  }

  public void ToggleBotsOnly()
  {
    if (currentGameLobby != null) currentGameLobby.ToggleBotsOnly();
  }

  IEnumerator Timeout(float waitTime, Action action)
  {
    yield return new WaitForSeconds(waitTime);
    if (action != null) action();
  }

  public delegate bool Check();

  // Poll the given check function for the given total time, on the given period
  // If by the end the check is true, the success action is called.
  private IEnumerator PeriodicCheck(float totalTime, float period, Check check, Action success)
  {
    // The timeout uses Time.time, so it is in scaled game time and does not advance while the game
    // is paused.
    float timeout = Time.time + totalTime;
    while (Time.time < timeout)
    {
      // The check runs before each wait, so it is evaluated at t=0 and then every period. A false
      // result ends the coroutine without calling success.
      if (check == null || check() == false)
      // A false check() means to exit; e.g. don't fail because we've left already
      {
        // Exit
        yield break;
      }
      yield return new WaitForSeconds(period);
    }
    // The check runs once more after the deadline, and success fires only if it still holds. With
    // 2.0 s and 0.5 s that is about five checks plus the final one.
    if (check != null && check() == true && success != null) success();
  }

  // Enforce lobby size limit
  public void CreateOrJoinGameLobby(string id, bool leaveIfEmpty)
  {
    if (string.IsNullOrEmpty(id))
    {
      id = CreateGameLobbyId();
    }
    // Leave every other lobby channel first so we are only ever subscribed to one lobby at a time.
    NetworkManagerWiz.Instance().LeaveAllGameLobbies();
    // OnSubscribed calls this for each channel it reports. Only our own id returns true, and the
    // callback is cleared once it has matched.
    onJoinedGameLobby = (string lobbyId) =>
    {
      if (String.Equals(lobbyId, id))
      {
        currentGameLobby = new GameLobby(lobbyId, gameLobbyMenu);
        // Our own identity and outfit are read from PlayerPrefs when the join succeeds, and every
        // update message carries them.
        currentGameLobby.friendId = PlayerPrefs.GetString("friendId");
        currentGameLobby.headId = PlayerPrefs.GetString("selectedHead");
        string[] ids = new string[]
        {
          PlayerPrefs.GetString("selectedClothing_Head", string.Empty),
          PlayerPrefs.GetString("selectedClothing_Face", string.Empty),
          PlayerPrefs.GetString("selectedClothing_Torso", string.Empty),
          PlayerPrefs.GetString("selectedClothing_Legs", string.Empty),
          PlayerPrefs.GetString("selectedClothing_Feet", string.Empty)
        };
        currentGameLobby.clothingIds = ids;
        // For 2 s the lobby must stay under capacity. If it fills up, or is left, we back out;
        // otherwise we become ready to play.
        StartCoroutine(PeriodicCheck(2.0f, 0.5f, delegate
        {
          // Do an initial check for lobby size limits, before doing a periodic check
          // If the new lobby is not full, this should be true
          if (currentGameLobby == null || currentGameLobby.IsFull())
          {
            // Full
            NetworkManagerWiz.Instance().LeaveAllGameLobbies();
            currentGameLobby = null;
            gameLobbyMenu.OnGameLobbyFailed(Localizer.String("gr_298", false));
            return false;
          }
          // Not full
          return true;
        }, delegate
        {
          if (currentGameLobby != null)
          {
            // Confirm we're ready to go
            if (leaveIfEmpty && currentGameLobby.players.Count == 0)
            {
              NetworkManagerWiz.Instance().LeaveAllGameLobbies();
              currentGameLobby = null;
              gameLobbyMenu.OnGameLobbyFailed(Localizer.String("gr_299", false));
            }
            else
            {
              gameLobbyMenu.OnGameLobbyConnected();
              // Leaving connecting mode is what lets Service start heartbeats and culling, and
              // lets the menu receive state changes.
              currentGameLobby.connecting = false;
              // Sending an initial not-ready update announces us to the other members.
              currentGameLobby.Ready(false);
            }
          }
          else
          {
            NetworkManagerWiz.Instance().LeaveAllGameLobbies();
          }
        }));
        return true;
      }
      return false;
    };
    // Joining happens after the callback is installed, so a fast subscribe result still finds it.
    NetworkManagerWiz.Instance().JoinGameLobby(id);
    // Timeout if we don't join
    StartCoroutine(Timeout(2.0f, () =>
    {
      if (NetworkManagerWiz.Instance().IsInGameLobby(id) == false)
      {
        // We didn't join this lobby
      }
    }));
  }

  // Randomly generate a valid ID, using idLetters and idNumbers
  const string idLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ";
  const string idNumbers = "23456789";
  const int idLength = 7;
  /// <summary>
  /// Codes have 7 characters, with digits at positions 2 and 6 and letters elsewhere, e.g.
  /// "AB3CDE7". That gives 24^5 * 8^2 = 509,607,936 possible codes, and nothing checks for
  /// collisions.
  /// </summary>
  public string CreateGameLobbyId()
  {
    string id = string.Empty;
    for (int i = 0; i < idLength; ++i)
    {
      if (i == 2 || i == 6)
      {
        // Use number
        id += idNumbers[UnityEngine.Random.Range(0, idNumbers.Length)];
      }
      else
      {
        // Use letter
        id += idLetters[UnityEngine.Random.Range(0, idLetters.Length)];
      }
    }
    return id;
  }

  // Given an input character entered from the user, either export a valid character or none
  public char FilterGameLobbyIdInput(char inputChar)
  {
    // Letters are upper-cased, so typed lowercase input is accepted.
    if (idLetters.Contains(Char.ToUpper(inputChar).ToString()))
      return Char.ToUpper(inputChar);
    if (idNumbers.Contains(inputChar.ToString()))
      return inputChar;
    // (char)0 marks an input character that should be dropped.
    return (char)0;
  }

  // Check that the given game lobby ID is valid
  public bool IsValidGameLobbyId(string id)
  {
    // Lowercase codes are rejected here; input is expected to pass through FilterGameLobbyIdInput
    // first.
    if (String.IsNullOrEmpty(id) || id.Length != idLength)
      return false;
    for (int i = 0; i < idLength; ++i)
    {
      if (i == 2 || i == 6)
      {
        // Must be one of idNumbers
        if (idNumbers.Contains(id[i].ToString()) == false)
          return false;
      }
      else
      {
        // Must be one of idLetters
        if (idLetters.Contains(id[i].ToString()) == false)
          return false;
      }
    }
    return true;
  }

  // True if the current lobby is invite only
  public bool InviteOnly()
  {
    if (currentGameLobby == null)
      return false;
    return currentGameLobby.inviteOnly;
  }

  // Send the given friend an invite to the current lobby
  public void InviteFriend(string friendId)
  {
    if (currentGameLobby != null)
    {
      GameLobbyInvite invite = new GameLobbyInvite();
      invite.id = currentGameLobby.id;
      invite.displayName = PlayerPrefs.GetString("playerName");
      // The invite goes out as JSON in a private chat message; ProcessInvite on the receiving side
      // parses it back.
      NetworkManagerWiz.Instance().SendPrivateMessage(friendId, JsonUtility.ToJson(invite));
    }
  }

  // Job that leaves the lobby a little while after we've joined a game
  Job leaveJob;

  public override void OnJoinedRoom()
  {
    // If the room was created by lobby matchmaking, this runs the host's "tell others the game
    // name" action.
    ConsumeOnJoinedGameAction();
    // The current lobby is remembered so TryRejoin can return to it after the match.
    if (currentGameLobby != null)
      gameLobbyToRejoin = currentGameLobby.id;
    else
      gameLobbyToRejoin = null;
    // The lobby is left 5 s after joining the room, which gives the host's game-name broadcast
    // time to reach the others.
    leaveJob = new Job(WaitThenLeave(5.0f), true);
    ClearExpectedUsers();
  }

  public override void OnLeftRoom()
  {
    // Kill the pending delayed leave, since we are leaving now anyway.
    if (leaveJob != null)
      leaveJob.Kill();
    leaveJob = null;
    LeaveGameLobby(true);
  }

  IEnumerator WaitThenLeave(float waitTime)
  {
    yield return new WaitForSeconds(waitTime);
    LeaveGameLobby(true);
  }

  // This is the class used to ping the server and see who else is in the lobby
  [Serializable]
  public class LobbyUpdateMessage
  {
    public string id;                           // The lobby you're updating
    public PlayerInfo playerInfo;               // The player info for the person sending this info
    public int capacity;                        // The size of the lobby
    public string gameName;                     // If not null, start the game with this name
    public bool setInviteOnly;                  // The sender is changing the invite only flag for the lobby
    public bool inviteOnly;                     // The whole lobby is invite only
    public bool setBotsOnly;                    // The sender is changing the bots only flag for the lobby
    public bool botsOnly;                       // The lobby is for bots only (start with the press of a button!)
  }
  // Used to keep track of who is in the lobby
  [Serializable]
  public class PlayerInfo
  {
    public string id;                           // The friend ID
    public string name;                         // Their name; taken from PhotonNetwork.player.NickName
    public string headId;                       // The head item they want to use
    public string[] clothingIds;                // The items the player wants to use
    public bool ready;                          // True if the player said they're ready to start
    public bool away;                           // True if the player is not paying attention to the game
    public bool remove;                         // True if you want to remove this player

    /// <summary>
    /// A player is culled after 3 s without an update; with the 1 s heartbeat that allows roughly
    /// two missed messages.
    /// </summary>
    const float playerTimeout = 3.0f;           // Seconds without an update before a player is considered gone
    float lastTouched;                          // When we last got an update from this player; we use this to cull inactive players
    public void Touch()
    {
      lastTouched = Time.time;
    }
    public bool Expired()
    {
      // A player who was never touched has lastTouched 0 and expires once game time passes 3 s.
      return (Time.time - lastTouched) > playerTimeout;
    }
  }

  // Wraps the game lobby status, supports both network and public channel info
  [Serializable]
  public class GameLobbyInfo
  {
    public string playerName;           // The friend has to send their name in here! The person receiving the invite will use this to update the name.
    public string id;                   // ID of the lobby
    public int capacity;                // Total capacity
    public int occupancy;               // Number of players currently in the lobby
    public bool inviteOnly;             // If true, the lobby is for invites only
    public bool botsOnly;               // If true, the lobby is for bots only

    public GameLobbyInfo(string playerName, string id, int capacity, int occupancy, bool inviteOnly, bool botsOnly)
    {
      this.playerName = playerName;
      this.id = id;
      this.capacity = capacity;
      this.occupancy = occupancy;
      this.inviteOnly = inviteOnly;
      this.botsOnly = botsOnly;
    }
  }

  // Friend invitation; display name should be in the GameLobbyInfo
  [Serializable]
  public class GameLobbyInvite
  {
    public string id;                           // The lobby id the person is in
    public string displayName;                  // The display name of the friend
  }

  // Internal class for managing the state of the other users in the lobby
  public class GameLobby
  {
    public string id;           // The lobby this represents
    public int capacity;        // Total size of the lobby
    public bool ready;          // I am ready to play!
    public bool away;           // I am no longer paying attention to the game
    public bool connecting;     // True if we're still in "connecting" mode
    public bool matchmaking;    // True if we think we should be matchmaking
    public bool fastMatchmake;  // True if the matchmake countdown should be smaller
    public float matchmakingCountdown;  // Used to count down to when we're done matchmaking
    public bool joining;        // We're actually joining the game
    public bool inviteOnly;     // If true, the lobby is invite only
    public bool botsOnly;       // If true, the lobby is bots only

    IGameLobbyListener gameLobbyMenu;             // Call this when we see changes in the lobby

    public string friendId;                 // Our friend ID
    public string headId;                   // The head character we're using
    public string[] clothingIds;            // The clothing we're using

    bool inviteOnlySet;                     // True when the invite only flag has been set so we know what to do if we disconnect from chat
    bool botsOnlySet;                       // True when the bots only flag has been set so we know what to do if we disconnect from chat

    public Dictionary<string, PlayerInfo> players = new Dictionary<string, PlayerInfo>();

    // The message we send out with our own status
    LobbyUpdateMessage status = new LobbyUpdateMessage();

    public GameLobby(string id, IGameLobbyListener gameLobbyMenu)
    {
      this.id = id;
      this.connecting = true;
      // The starting capacity comes from server settings, but ProcessUpdateMessage replaces it
      // with whatever capacity any incoming message carries.
      capacity = ServerSideSettings.CurrentSettings().MaxGameLobbyCapacity();
      this.gameLobbyMenu = gameLobbyMenu;
    }

    // True if the lobby is full
    public bool IsFull()
    {
      // Anything at or over capacity counts as full.
      if (players.Count >= capacity)
        return true;
      return false;
    }

    // Update our current view of the world
    public void ProcessUpdateMessage(LobbyUpdateMessage msg)
    {
      if (String.Equals(this.id, msg.id) == false)
        return;
      // A game name sent by another member means their game has started and we follow them into
      // it. Our own echoed message is ignored so the host does not join twice.
      if (String.IsNullOrEmpty(msg.gameName) == false && String.Equals(msg.playerInfo.id, friendId) == false)
      {
        // If this game is full, and I'm not trying to start it myself, go ahead and join the game
        NetworkManagerWiz.Instance().JoinGame(msg.gameName, false, true);
        return;
      }
      bool changed = false;
      // The remove flag takes priority, and the capacity in a leaving message is ignored.
      if (msg.playerInfo.remove)
      {
        // Player telling us to remove him from the list
        if (players.ContainsKey(msg.playerInfo.id))
          players.Remove(msg.playerInfo.id);
        changed = true;
      }
      else
      {
        if (capacity != msg.capacity)
        {
          capacity = msg.capacity;
          changed = true;
        }
        if (players.ContainsKey(msg.playerInfo.id) == false)
        {
          // New player, add
          msg.playerInfo.Touch();
          players.Add(msg.playerInfo.id, msg.playerInfo);
          changed = true;
        }
        else
        {
          PlayerInfo currentInfo = players[msg.playerInfo.id];
          // Only a change in ready or away replaces the stored record, so name or outfit changes
          // from a known player are not picked up until their ready or away state changes.
          if (currentInfo.ready != msg.playerInfo.ready || currentInfo.away != msg.playerInfo.away)
          {
            // An important bit of status has changed
            msg.playerInfo.Touch();
            players[msg.playerInfo.id] = msg.playerInfo;
            changed = true;
          }
          else
          {
            // No important bits changed, so just throw out the new info
            players[msg.playerInfo.id].Touch();
          }
        }
      }
      // If all players are ready and none are away, go into matchmake mode
      bool newMatchmaking = false;
      // Matchmaking starts if any present player is ready. The short countdown is used only when
      // no present player is unready, and away players count toward neither.
      fastMatchmake = true;
      foreach (var kvp in players)
      {
        if (kvp.Value.ready == true && kvp.Value.away == false)
        {
          newMatchmaking = true;
        }
        else if (kvp.Value.ready == false && kvp.Value.away == false)
        {
          fastMatchmake = false;
        }
        if (newMatchmaking && !fastMatchmake)
          break;
      }
      // An empty lobby or one still connecting never matchmakes.
      if (players.Count == 0 || connecting)
        newMatchmaking = false;
      matchmaking = newMatchmaking;
      // Until a flag has been set once, the first message received decides it. After that, only an
      // explicit set from a sender changes it, so plain heartbeats cannot flip it back.
      if (msg.setInviteOnly || !inviteOnlySet)
      {
        inviteOnly = msg.inviteOnly;
        changed = true;
        inviteOnlySet = true;
      }
      if (msg.setBotsOnly || !botsOnlySet)
      {
        botsOnly = msg.botsOnly;
        changed = true;
        botsOnlySet = true;
      }
      // If some new info was put in, update my status
      if (changed)
      {
        // The lobby status shared with friends has a null player name.
        var info = new LobbyManager.GameLobbyInfo(null, id, capacity, players.Count, inviteOnly, botsOnly);
        NetworkManagerWiz.Instance().UpdateStatus(info);
        if (gameLobbyMenu != null && !connecting)
        {
          gameLobbyMenu.OnGameLobbyStateChanged(this);
        }
      }
    }

    // If the status of the lobby has changed, call OnGameLobbyStateChanged() on the menu
    public void ForceLobbyStateChanged()
    {
      if (gameLobbyMenu != null && !connecting)
      {
        gameLobbyMenu.OnGameLobbyStateChanged (this);
      }
    }

    // Process chat message from another player
    public void ProcessChatMessage(string sender, string msg)
    {
      if (gameLobbyMenu != null)
      {
        // Figure out who sent the message and display it with their name
        string senderName = null;
        bool isFriend = false;
        foreach (var kvp in players)
        {
          if (String.Equals(kvp.Value.id, sender))
          {
            senderName = kvp.Value.name;
            if (String.Equals(kvp.Value.id, friendId))
              isFriend = true;
            break;
          }
        }
        if (String.IsNullOrEmpty(senderName) == false)
          gameLobbyMenu.OnGameLobbyChatMessage(senderName, msg, isFriend);
      }
    }

    float nextPeriodicUpdate;
    float nextPlayerCull;
    const float updatePeriod = 1.0f;
    const float cullPeriod = 1.0f;

    // Periodic update:
    // - Cull any defunct players who haven't checked in
    // - If too long since we've checked in, do it now
    // - Update any matchmake countdown
    public void Service()
    {
      // Nothing is sent or culled while connecting, so the size check in CreateOrJoinGameLobby
      // sees only the other members.
      if (!connecting && Time.time > nextPeriodicUpdate)
      {
        SendUpdateMessage();
      }
      if (!connecting && Time.time > nextPlayerCull)
      {
        CullPlayers();
      }
      if (joining == false)
      {
        if (matchmaking == true)
        {
          // On the frame matchmaking starts, the countdown is set to 5 s if everyone present is
          // ready, otherwise 30 s.
          if (wasMatchmaking == false)
            matchmakingCountdown = fastMatchmake ? 5.0f : 30.0f;
          else
          {
            // If the last unready player readies mid-countdown, the clamp cuts the remaining time
            // to at most 5 s; it never lengthens the countdown.
            matchmakingCountdown = Mathf.Min(matchmakingCountdown, fastMatchmake ? 5.0f : 30.0f);
            matchmakingCountdown = Mathf.Max(0.0f, matchmakingCountdown - Time.deltaTime);
          }
          if (matchmakingCountdown == 0)
          {
            // joining latches true here and nothing in this class resets it, so the lobby only
            // ever starts one game.
            joining = true;
          }
          if (gameLobbyMenu != null)
          {
            gameLobbyMenu.OnGameLobbyMatchmakingChanged (this);
          }
          if (joining)
          {
            return;
          }
        }
        else if (wasMatchmaking == true)
        {
          if (gameLobbyMenu != null)
          {
            gameLobbyMenu.OnGameLobbyMatchmakingChanged (this);
          }
        }
        wasMatchmaking = matchmaking;
      }
      else if (wasJoining == false)
      {
        // Figure out which player's id comes first alphabetically (we're going to host a game)
        string smallestString = friendId;
        List<string> names = new List<string>();
        foreach (var name in players.Keys)
        {
          // We host only if no player key compares lower than our own friendId; every client runs
          // the same comparison on the same keys.
          if (String.Compare(friendId, name) > 0)
          {
            smallestString = name;
          }
          if (String.Equals(friendId, name) == false)
          {
            names.Add(name);
          }
        }
        if (String.Equals(smallestString, friendId))
        {
          // Set the expected users
          LobbyManager.SetExpectedUsers(names.ToArray());
          // Tell the others which game to join once we're in it
          LobbyManager.SetOnJoinedGameAction(() =>
          {
            // Runs from ConsumeOnJoinedGameAction after the room is joined, so PhotonNetwork.room
            // is set at that point.
            SendUpdateMessage(gameName: PhotonNetwork.room.Name);
          });
          // Create or join the game
          if (botsOnly)
            NetworkManagerWiz.Instance().CreateGame(true);
          else
            NetworkManagerWiz.Instance().JoinRandomGame(false, MatchmakingMode.SerialMatching);
        }
      }
      wasJoining = joining;
    }

    // Update current state to ready
    public bool Ready(bool ready)
    {
      this.ready = ready;
      return SendUpdateMessage();
    }

    // Update current state to away
    public bool Away()
    {
      away = true;
      // Going away always clears ready, so a player who returns has to ready up again.
      ready = false;
      return SendUpdateMessage();
    }

    // Update current state to back
    public bool Back()
    {
      away = false;
      ready = false;
      return SendUpdateMessage();
    }

    // Leave the lobby
    public void Leave()
    {
      SendUpdateMessage(remove: true);
    }

    bool wasMatchmaking;
    bool wasJoining;

    // Remove anyone who has become inactive from the player list
    void CullPlayers()
    {
      // At most one expired player is removed per cull period, which avoids changing the
      // dictionary while enumerating it; several stale players are removed one per second.
      string removeId = String.Empty;
      foreach (var kvp in players)
      {
        if (kvp.Key != null && kvp.Value.Expired())
        {
          removeId = kvp.Key;
          break;
        }
      }
      if (String.IsNullOrEmpty(removeId) == false)
      {
        players.Remove(removeId);
        var info = new GameLobbyInfo(null, id, capacity, players.Count, inviteOnly, botsOnly);
        NetworkManagerWiz.Instance().UpdateStatus(info);
        if (gameLobbyMenu != null && !connecting)
        {
          gameLobbyMenu.OnGameLobbyStateChanged(this);
        }
      }
      nextPlayerCull = Time.time + cullPeriod;
    }

    // Configure the lobby message and send it out
    public bool SendUpdateMessage(bool remove = false, string gameName = null, bool setInviteOnly = false, bool setBotsOnly = false)
    {
      // The pause thread and the main thread may both send; the lock keeps each message whole.
      lock (status)
      {
        // The status object is reused on every send, so each call overwrites every field, including
        // resetting the one-shot set flags and remove.
        status.gameName = gameName;
        status.id = id;
        status.capacity = capacity;
        if (status.playerInfo == null)
          status.playerInfo = new PlayerInfo();
        status.playerInfo.id = friendId;
        status.playerInfo.name = PhotonNetwork.player.NickName;
        status.playerInfo.headId = headId;
        status.playerInfo.clothingIds = clothingIds;
        status.playerInfo.ready = ready;
        status.playerInfo.away = away;
        status.playerInfo.remove = remove;
        status.setInviteOnly = setInviteOnly;
        status.setBotsOnly = setBotsOnly;
        status.inviteOnly = inviteOnly;
        status.botsOnly = botsOnly;
        // Background sends from the pause thread must not touch Time.time, so only a main-thread
        // send moves the next heartbeat back. mainThread is set in OnApplicationPause.
        if (System.Threading.Thread.CurrentThread == LobbyManager.mainThread)
        {
          nextPeriodicUpdate = Time.time + updatePeriod;
        }
        return NetworkManagerWiz.Instance().PublishMessage(id, JsonUtility.ToJson(status));
      }
    }

    // Toggle whether or not the lobby is invite only
    public void ToggleInviteOnly()
    {
      inviteOnly = !inviteOnly;
      SendUpdateMessage(setInviteOnly: true);
    }

    // Toggle whether or not the lobby is bots only
    public void ToggleBotsOnly()
    {
      botsOnly = !botsOnly;
      SendUpdateMessage(setBotsOnly: true);
    }
  }

  // e.g. did we time out?
  bool timedOut;

  // Called when we lose our network connection
  public void OnDisconnected()
  {
    // A remove message is sent so other members drop us at once instead of waiting for the 3 s
    // expiry.
    if (currentGameLobby != null)
      currentGameLobby.Leave();
    currentGameLobby = null;
    NetworkManagerWiz.Instance().LeaveAllGameLobbies();
    // A background timeout shows its own message, and any other disconnect shows the generic one;
    // timedOut is reset after use.
    gameLobbyMenu.OnGameLobbyFailed(Localizer.String(timedOut ? "gr_300" : "gr_297", false));
    timedOut = false;
  }

  void OnApplicationPause(bool pause)
  {
    // Records the Unity main thread so SendUpdateMessage can tell a background send from a normal
    // one.
    LobbyManager.mainThread = System.Threading.Thread.CurrentThread;
    if (currentGameLobby != null)
    {
      if (pause)
      {
        currentGameLobby.Away();
      }
      else
      {
        // After a background timeout the player is not marked back; the timeout branch below
        // treats it as a disconnect instead.
        if (timedOut == false)
          currentGameLobby.Back();
      }
    }
    // Start a timer to suspend the background update
    if (LobbyManager.timerToStopUpdatesInBackground == null)
    {
      LobbyManager.timerToStopUpdatesInBackground = new System.Diagnostics.Stopwatch();
    }
    // The stopwatch restarts at zero on each pause and is stopped on resume, so the 30 s limit
    // counts only the current pause.
    LobbyManager.timerToStopUpdatesInBackground.Reset();
    if (pause)
      LobbyManager.timerToStopUpdatesInBackground.Start();
    else
      LobbyManager.timerToStopUpdatesInBackground.Stop();
    // Any earlier background sender is stopped first so that only one runs at a time.
    if (backgroundUpdateThreadId != 0)
    {
      SupportClass.StopBackgroundCalls(backgroundUpdateThreadId);
      backgroundUpdateThreadId = 0;
    }
    if (pause)
    {
      // While paused, an update is sent every 1000 ms from a background thread.
      backgroundUpdateThreadId = SupportClass.StartBackgroundCalls(DoBackgroundUpdate, 1000, "LobbyManager Update Thread");
      timedOut = false;
    }
    else if (timedOut)
    {
      OnDisconnected();
    }
  }
  static System.Diagnostics.Stopwatch timerToStopUpdatesInBackground;
  byte backgroundUpdateThreadId;

  static System.Threading.Thread mainThread;
  bool DoBackgroundUpdate()
  {
    // Read once: the main thread may leave the lobby meanwhile.
    GameLobby gameLobby = currentGameLobby;
    if (LobbyManager.timerToStopUpdatesInBackground != null && gameLobby != null)
    {
      // Timeout after 30 seconds
      if (LobbyManager.timerToStopUpdatesInBackground.ElapsedMilliseconds < 30000)
        return gameLobby.SendUpdateMessage();
      timedOut = true;
    }
    // Returning false ends the background calls.
    return false;
  }

  // Tell the menu to refresh its view of the current lobby
  public void ForceLobbyStateChanged()
  {
    if (currentGameLobby != null)
      currentGameLobby.ForceLobbyStateChanged();
  }
  
  void OnApplicationFocus(bool focus)
  {
    // Losing focus is handled the same way as a pause.
    OnApplicationPause(!focus);
  }
  
  #region IChatClientListener
  public void DebugReturn(DebugLevel debugLevel, string message)
  {
  }
  
  public void OnChatStateChange(ChatState state)
  {
  }
  
  // ProcessInvite handles an incoming GameLobbyInvite, sent by a user when inviting us to a game lobby, and passes it to the JoinGamePromptController.
  void ProcessInvite(GameLobbyInvite invite)
  {
    // Invites are prompted only when we are not already in a lobby; otherwise they are dropped.
    if (currentGameLobby == null)
    {
      NetworkManagerWiz.FriendStatus friendStatus = new NetworkManagerWiz.FriendStatus(true, null, invite.displayName, null, null, false, string.Empty);
      friendStatus.gameLobbyInfo = new LobbyManager.GameLobbyInfo(invite.displayName, invite.id, 0, 0, false, false);
      JoinGamePromptController.Instance().DoFriendPrompt(friendStatus, invite.id);
    }
  }
  public void OnPrivateMessage(string sender, object message, string channelName)
  {
    // Ignore message if using photon's off line mode for prototyping
    if(NetworkManagerWiz.IsInOfflineMode () == true)
      return;

    // Ignore messages if player is offline
    if (PhotonNetwork.offlineMode == false)
    {
      try
      {
        // Private messages that do not parse as an invite throw or come back empty and are
        // ignored.
        GameLobbyInvite invite = JsonUtility.FromJson<GameLobbyInvite>((string)message);
        if (invite != null)
        {
          ProcessInvite(invite);
        }
      }
      catch { }
    }
  }
  
  public void OnStatusUpdate(string user, int status, bool gotMessage, object message)
  {}
  
  // Called after we're connected to chat
  public void OnConnected()
  {
    if (onConnected != null) onConnected();
    onConnected = null;
  }
  
  // Called after we have joined a channel
  public void OnSubscribed(string[] channels, bool[] results)
  {
    for (int i = 0; i < channels.Length; ++i)
    {
      // Stop at the first successful subscription that the join callback accepts.
      if (results[i] && onJoinedGameLobby != null && onJoinedGameLobby(channels[i]))
      {
        onJoinedGameLobby = null;
        break;
      }
    }
  }
  
  // Called after we leave a channel
  public void OnUnsubscribed(string[] channels)
  {
    if (currentGameLobby != null)
    {
      foreach (var str in channels)
      {
        if (String.Equals(str, currentGameLobby.id))
        {
          // If our lobby channel is unsubscribed, for example by LeaveAllGameLobbies, the lobby is
          // dropped without sending a remove message.
          currentGameLobby = null;
        }
      }
    }
  }
  
  // Process a network message. If the message is an update, send it along to the proper person. Otherwise tell UI to put text on screen.
  public void OnGetMessages(string channelName, string[] senders, object[] messages)
  {
    if (currentGameLobby != null && String.Equals(channelName, currentGameLobby.id))
    {
      LobbyUpdateMessage lobbyUpdate = null;
      for (int i = 0; i < senders.Length; ++i)
      {
        try
        {
          // Anything that does not parse as a lobby update is treated as plain chat text.
          lobbyUpdate = JsonUtility.FromJson<LobbyUpdateMessage>((string)messages[i]);
        }
        catch { lobbyUpdate = null; }
        if (lobbyUpdate != null)
        {
          // Only accept updates that describe the player who sent them
          if (lobbyUpdate.playerInfo != null && String.Equals(senders[i], lobbyUpdate.playerInfo.id))
          {
            currentGameLobby.ProcessUpdateMessage(lobbyUpdate);
          }
        }
        else
        {
          currentGameLobby.ProcessChatMessage(senders [i], (string)messages [i]);
        }
        lobbyUpdate = null;
      }
    }
  }
  #endregion
}

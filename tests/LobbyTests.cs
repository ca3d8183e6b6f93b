/*
 * Drives the player's lobby through the harness: creating and joining by code, full lobbies and
 * chat timeouts, the ready countdown leading into a PUN room, the invite-only and bots-only flags,
 * private invites, lobby chat, pause, disconnection, culling of silent members, rejoining after a
 * game, and the lobby code format. Each test checks what scripted members hear on the channel,
 * what the menu texts show, or what PhotonNetwork and RoomRecorder report, mostly by waiting with
 * Run until a condition holds within a bounded game time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LobbyTests : SceneTest
{
  string Status { get { return menu.statusText.text; } }

  [Fact]
  public void CreateShowsAValidCodeAndAnnouncesThePlayer()
  {
    StartGame();
    lobby.CreateGameLobby();
    Assert.True(Run(3, () => string.IsNullOrEmpty(menu.codeText.text) == false));
    string code = menu.codeText.text;
    Assert.True(lobby.IsValidGameLobbyId(code));
    var member = AddMember("CCC", code);
    Assert.True(Heard(member, update => update.id == code));
    // One heartbeat a second
    member.updates.Clear();
    Run(3);
    Assert.InRange(member.updates.Count, 2, 4);
  }

  [Fact]
  public void JoinByCodeShowsTheMembers()
  {
    StartGame();
    AddMember("CCC");
    // The code is typed in lower case, yet the menu must show it in upper case.
    Scene.Command(lobby, "join " + Code.ToLower());
    Assert.True(Run(4, () => menu.playersText.text == "2/4: NameCCC, Me"));
    Assert.Equal(Code, menu.codeText.text);
  }

  [Fact]
  public void AFullLobbyIsRefused()
  {
    StartGame();
    // Four members at the capacity of 4 that Member.Update reports, so the player cannot enter.
    foreach (var id in new[] { "CCC", "DDD", "EEE", "FFF" })
      AddMember(id);
    lobby.TryGameLobby(Code);
    Assert.True(Run(3, () => Status == Localizer.String("gr_298", false)));
    Assert.False(lobby.InMyLobby(Friend(Code)));
  }

  [Fact]
  public void ChatNotReachedWithinTwoSecondsFails()
  {
    // The listener is started but never answers, so the chat connection cannot complete.
    var silent = new TcpListener(IPAddress.Loopback, 0);
    silent.Start();
    Environment.SetEnvironmentVariable("CHAT_SERVER", "127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
    StartGame(waitForChat: false);
    lobby.CreateGameLobby();
    Run(1.8f);
    // Still connecting after 1.8 s but failed within another 0.5 s, so the timeout falls between
    // those times.
    Assert.Equal("Connecting...", Status);
    Assert.True(Run(0.5f, () => Status == Localizer.String("gr_297", false)));
    silent.Stop();
  }

  [Fact]
  public void AnEmptyLobbyIsLeftWhenAskedTo()
  {
    StartGame();
    // No member is in this lobby, and the second argument asks to leave such an empty one.
    lobby.TryGameLobby(Code, true);
    Assert.True(Run(3, () => Status == Localizer.String("gr_299", false)));
    Assert.False(lobby.InMyLobby(Friend(Code)));
  }

  [Fact]
  public void LeavingTellsTheMembersAndHidesThePanel()
  {
    var member = InLobbyWith("CCC")[0];
    lobby.LeaveGameLobby(true);
    Assert.True(Heard(member, update => update.playerInfo.remove));
    Assert.Equal(string.Empty, menu.codeText.text);
  }

  [Fact]
  public void ReadyMembersStartTheGameAndTheHostSendsItsName()
  {
    var member = InLobbyWith("CCC")[0];
    lobby.ReadyUnready();
    Assert.True(Run(1, () => menu.countdownText.text == "Starting in 30"));
    // Once the member also reports ready, the countdown drops from 30 to 5.
    member.heartbeat.playerInfo.ready = true;
    member.Send(member.heartbeat);
    Assert.True(Run(1, () => menu.countdownText.text == "Starting in 5"));
    Assert.True(Run(6, () => PhotonNetwork.room != null));
    float joinedAt = Time.time;
    // The host announces the room it created by its name, so members can follow it.
    Assert.True(Heard(member, update => update.gameName == PhotonNetwork.room.Name));
    // The host's own echo does not make it join again.
    Run(1);
    Assert.Equal(1, recorder.joined);
    // After joining, the player leaves the lobby; the range below places that about five seconds
    // after the room was joined.
    Assert.True(Heard(member, update => update.playerInfo.remove, 6));
    Assert.InRange(Time.time - joinedAt, 4.9f, 6);
  }

  [Fact]
  public void InviteOnlyAndBotsOnlyReachTheMembersAndBotsOnlyCreatesTheGame()
  {
    var member = InLobbyWith("CCC")[0];
    lobby.ToggleInviteOnly();
    Assert.True(Heard(member, update => update.setInviteOnly && update.inviteOnly));
    lobby.ToggleBotsOnly();
    Assert.True(Heard(member, update => update.setBotsOnly && update.botsOnly));
    member.heartbeat.playerInfo.ready = true;
    lobby.ReadyUnready();
    Assert.True(Run(7, () => PhotonNetwork.room != null));
    // The room arrived without any failed random join being reported.
    Assert.Equal(0, recorder.randomJoinsFailed);
  }

  [Fact]
  public void InvitesGoOutAndAnInviteReceivedCanBeAccepted()
  {
    InLobbyWith("CCC");
    // This friend sits in another lobby, so the invite can reach it only as a private message.
    var friend = AddMember("DDD", "ELSEWHERE");
    lobby.InviteFriend("DDD");
    Assert.True(Run(1, () => friend.privateMessages.Count == 1));
    var invite = JsonUtility.FromJson<LobbyManager.GameLobbyInvite>(friend.privateMessages[0]);
    Assert.Equal(Code + " Me", invite.id + " " + invite.displayName);

    lobby.LeaveGameLobby(true);
    Run(0.5f);
    // The player has left the lobby, so accepting this invite is what brings it back into Code.
    friend.chat.SendPrivateMessage(Me, JsonUtility.ToJson(new LobbyManager.GameLobbyInvite { id = Code, displayName = "Dee" }));
    var prompt = JoinGamePromptController.Instance();
    Assert.True(Run(1, () => prompt.promptText.text == "Dee invites you to lobby " + Code));
    prompt.Accept();
    Assert.True(Run(4, () => menu.codeText.text == Code));
  }

  [Fact]
  public void LobbyChatShowsNamesAndReachesTheMembers()
  {
    var member = InLobbyWith("CCC")[0];
    member.chat.PublishMessage(Code, "hello there");
    Assert.True(Run(1, () => menu.chatText.text == "NameCCC: hello there"));
    menu.SendChatMessage("hi");
    Assert.True(Run(1, () => member.texts.Contains("hi")));
  }

  [Fact]
  public void PauseMarksThePlayerAwayAndResumeBack()
  {
    var member = InLobbyWith("CCC")[0];
    // SendMessage calls OnApplicationPause on the lobby's object as the engine would.
    lobby.gameObject.SendMessage("OnApplicationPause", true);
    Assert.True(Heard(member, update => update.playerInfo.away));
    member.updates.Clear();
    lobby.gameObject.SendMessage("OnApplicationPause", false);
    Assert.True(Heard(member, update => update.playerInfo.away == false));
  }

  [Fact]
  public void LosingTheConnectionDropsTheLobby()
  {
    InLobbyWith("CCC");
    // Disposing the relay mid-test cuts the chat connection under the joined lobby.
    relay.Dispose();
    Assert.True(Run(1, () => Status == Localizer.String("gr_297", false)));
    Assert.False(lobby.InMyLobby(Friend(Code)));
  }

  [Fact]
  public void AMemberThatStopsSendingIsCulled()
  {
    var member = InLobbyWith("CCC")[0];
    // The member stops sending; it should disappear from the list 2.5 to 5 s later.
    member.heartbeat = null;
    float stoppedAt = Time.time;
    Assert.True(Run(6, () => menu.playersText.text == "1/4: Me"));
    Assert.InRange(Time.time - stoppedAt, 2.5f, 5);
  }

  [Fact]
  public void AfterTheGameTheLobbyIsLeftAndCanBeRejoined()
  {
    var member = InLobbyWith("AAA")[0];
    // An update carrying a game name makes the player join that room, here "G1".
    var start = Member.Update("AAA", Code);
    start.gameName = "G1";
    member.Send(start);
    Assert.True(Run(1, () => PhotonNetwork.room != null));
    Assert.Equal("G1", PhotonNetwork.room.Name);
    PhotonNetwork.LeaveRoom();
    Assert.True(Heard(member, update => update.playerInfo.remove));
    member.updates.Clear();
    lobby.TryRejoin();
    Assert.True(Heard(member, update => update.id == Code && update.playerInfo.remove == false));
  }

  [Fact]
  public void InMyLobbyNeedsAnOnlineFriendInTheSameLobby()
  {
    InLobbyWith("CCC");
    Assert.True(lobby.InMyLobby(Friend(Code)));
    Assert.False(lobby.InMyLobby(Friend(Code, isOnline: false)));
    Assert.False(lobby.InMyLobby(Friend("ZZ2ZZZ3")));
  }

  [Fact]
  public void LobbyCodes()
  {
    StartGame();
    for (int i = 0; i < 200; ++i)
      Assert.True(lobby.IsValidGameLobbyId(lobby.CreateGameLobbyId()));
    foreach (var bad in new[] { "AB2CDE", "AB2CDE33", "ABCCDE3", "AB2CDEF", "AI2CDE3", "AO2CDE3", "AB0CDE3", "AB2CDE1", "ab2cde3", null })
      Assert.False(lobby.IsValidGameLobbyId(bad));
    // Letters are upper-cased and allowed digits kept, while 0 and other characters map to
    // (char)0.
    Assert.Equal("A2", new string(new[] { lobby.FilterGameLobbyIdInput('a'), lobby.FilterGameLobbyIdInput('2') }));
    Assert.Equal((char)0, lobby.FilterGameLobbyIdInput('0'));
    Assert.Equal((char)0, lobby.FilterGameLobbyIdInput('-'));
  }

  [Fact]
  public void ALobbyFromTheCharacterMenuOpensTheStartMenu()
  {
    StartGame();
    MenusManager.Instance().OpenMenu(MenuType.CHARACTER);
    lobby.CreateGameLobby();
    // Checked before any frame runs, so the menu switch happens inside CreateGameLobby.
    Assert.Equal(MenuType.START, MenusManager.Instance().GetCurMenuType());
    Assert.True(Run(3, () => string.IsNullOrEmpty(menu.codeText.text) == false));
  }

  [Fact]
  public void UpdatesForAnotherLobbyOrAboutAnotherPlayerAreIgnored()
  {
    var member = InLobbyWith("CCC")[0];
    // Three updates that must change nothing: one about another player, one for another lobby, and
    // one with a ready flag but another lobby id.
    member.Send(Member.Update("DDD", Code));
    member.Send(Member.Update("CCC", "ZZ2ZZZ3"));
    var other = Member.Update("CCC", Code);
    other.playerInfo.ready = true;
    other.id = "ZZ2ZZZ3";
    member.Send(other);
    Run(1.5f);
    Assert.Equal("2/4: NameCCC, Me", menu.playersText.text);
  }

  [Fact]
  public void ASetFlagSurvivesLaterHeartbeats()
  {
    var member = InLobbyWith("CCC")[0];
    var set = Member.Update("CCC", Code);
    set.setInviteOnly = set.inviteOnly = true;
    member.Send(set);
    Assert.True(Run(1, () => menu.flagsText.text == "invite only"));
    // The member's later heartbeats carry no setInviteOnly, and the flag must still hold.
    Run(2.5f);
    Assert.Equal("invite only", menu.flagsText.text);
  }
}

// The start: plays the engine's part for one player. Run: dotnet run --project example FRIENDID NAME
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Scene
{
  // Stores the player in PlayerPrefs and builds the scene as the editor would have set it up.
  public static LobbyManager Build(string friendId, string playerName)
  {
    PlayerPrefs.SetString("friendId", friendId);
    PlayerPrefs.SetString("playerName", playerName);
    var localizer = new GameObject("Localizer").AddComponent<Localizer>();
    JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localizer.json")), localizer);
    new GameObject("NetworkManagerWiz").AddComponent<NetworkManagerWiz>();
    new GameObject("MenusManager").AddComponent<MenusManager>();
    var menu = new GameObject("GameLobbyMenu").AddComponent<GameLobbyMenu>();
    menu.codeText = NewText("Code");
    menu.statusText = NewText("Status");
    menu.playersText = NewText("Players");
    menu.flagsText = NewText("Flags");
    menu.countdownText = NewText("Countdown");
    menu.chatText = NewText("Chat");
    new GameObject("JoinGamePrompt").AddComponent<JoinGamePromptController>().promptText = NewText("Prompt");
    var lobbyManager = new GameObject("LobbyManager").AddComponent<LobbyManager>();
    typeof(LobbyManager).GetField("gameLobbyMenu", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(lobbyManager, menu);
    return lobbyManager;
  }

  // The first frame starts the scene; then the window gets focus, as in Unity.
  public static void Start(LobbyManager lobbyManager)
  {
    Engine.Frame(0);
    lobbyManager.gameObject.SendMessage("OnApplicationFocus", true);
  }

  static Text NewText(string name)
  {
    return new GameObject(name).AddComponent<Text>();
  }

  // A typed line: the button or field a player uses. False on quit.
  public static bool Command(LobbyManager lobbyManager, string line)
  {
    string[] words = line.Trim().Split(new[] { ' ' }, 2);
    string argument = words.Length > 1 ? words[1] : string.Empty;
    switch (words[0])
    {
    case "create": lobbyManager.CreateGameLobby(); break;
    case "join":
      // The code field filters each typed character.
      string code = new string(argument.Select(lobbyManager.FilterGameLobbyIdInput).Where(c => c != (char)0).ToArray());
      if (lobbyManager.IsValidGameLobbyId(code))
        lobbyManager.TryGameLobby(code, true);
      else
        Console.WriteLine("Not a lobby code: " + argument);
      break;
    case "ready": lobbyManager.ReadyUnready(); break;
    case "inviteonly": lobbyManager.ToggleInviteOnly(); break;
    case "botsonly": lobbyManager.ToggleBotsOnly(); break;
    case "invite": lobbyManager.InviteFriend(argument); break;
    case "accept": JoinGamePromptController.Instance().Accept(); break;
    case "say": UnityEngine.Object.FindObjectsOfType<GameLobbyMenu>()[0].SendChatMessage(argument); break;
    case "leave": lobbyManager.LeaveGameLobby(true); break;
    case "pause": lobbyManager.gameObject.SendMessage("OnApplicationPause", true); break;
    case "resume": lobbyManager.gameObject.SendMessage("OnApplicationPause", false); break;
    case "endgame": PhotonNetwork.LeaveRoom(); break;
    case "rejoin": lobbyManager.TryRejoin(); break;
    case "quit": return false;
    default: Console.WriteLine("Commands: create, join CODE, ready, inviteonly, botsonly, invite FRIENDID, accept, say TEXT, leave, pause, resume, endgame, rejoin, quit"); break;
    }
    return true;
  }
}

static class Program
{
  static void Main(string[] args)
  {
    if (args.Length < 2)
    {
      Console.WriteLine("Usage: dotnet run --project example FRIENDID NAME");
      return;
    }
    var lobbyManager = Scene.Build(args[0], args[1]);
    var lines = new ConcurrentQueue<string>();
    new Thread(() =>
    {
      string line;
      while ((line = Console.ReadLine()) != null)
        lines.Enqueue(line);
      lines.Enqueue("quit");
    }) { IsBackground = true }.Start();
    Scene.Start(lobbyManager);
    var shown = new Dictionary<Text, string>();
    string room = null;
    // Prints each Text and the PUN room when they change.
    Action show = () =>
    {
      foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>())
      {
        shown.TryGetValue(text, out var before);
        if ((before ?? string.Empty) != (text.text ?? string.Empty))
          Console.WriteLine("[" + text.gameObject.name + "] " + text.text);
        shown[text] = text.text;
      }
      if (PhotonNetwork.room?.Name != room)
      {
        room = PhotonNetwork.room?.Name;
        Console.WriteLine("[Room] " + (room ?? "left"));
      }
    };
    var clock = Stopwatch.StartNew();
    double last = 0;
    while (true)
    {
      double now = clock.Elapsed.TotalSeconds;
      Engine.Frame((float)(now - last));
      last = now;
      show();
      while (lines.TryDequeue(out var line))
      {
        if (Scene.Command(lobbyManager, line) == false)
          return;
        show();
      }
      Thread.Sleep(20);
    }
  }
}

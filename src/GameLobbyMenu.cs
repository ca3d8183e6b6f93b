using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

// Bottom panel: shows the current lobby, its players, the matchmaking countdown and the lobby chat.
public class GameLobbyMenu : MonoBehaviour, IGameLobbyListener
{
  // Set in the scene
  public Text codeText;
  public Text statusText;
  public Text playersText;
  public Text flagsText;
  public Text countdownText;
  public Text chatText;

  // The lobby shown, for the chat field
  string gameLobbyId;

  public void OnGameLobbyShow()
  {
    chatText.text = string.Empty;
  }

  public void OnGameLobbyConnecting()
  {
    statusText.text = "Connecting...";
  }

  public void OnGameLobbyConnected()
  {
    statusText.text = string.Empty;
  }

  public void OnGameLobbyFailed(string message)
  {
    statusText.text = message;
  }

  public void OnGameLobbyHide(bool andMatchmaking)
  {
    gameLobbyId = null;
    codeText.text = playersText.text = flagsText.text = chatText.text = string.Empty;
    if (andMatchmaking)
      countdownText.text = string.Empty;
  }

  public void OnGameLobbyStateChanged(LobbyManager.GameLobby gameLobby)
  {
    gameLobbyId = gameLobby.id;
    codeText.text = gameLobby.id;
    var players = gameLobby.players.Values.Select(player =>
      player.name + (player.ready ? " (ready)" : string.Empty) + (player.away ? " (away)" : string.Empty));
    playersText.text = string.Format("{0}/{1}: {2}", gameLobby.players.Count, gameLobby.capacity, string.Join(", ", players));
    flagsText.text = string.Join(", ", new[] { gameLobby.inviteOnly ? "invite only" : null, gameLobby.botsOnly ? "bots only" : null }.Where(flag => flag != null));
  }

  public void OnGameLobbyMatchmakingChanged(LobbyManager.GameLobby gameLobby)
  {
    if (gameLobby == null || gameLobby.matchmaking == false)
      countdownText.text = string.Empty;
    else
      countdownText.text = "Starting in " + Math.Ceiling(gameLobby.matchmakingCountdown);
  }

  public void OnGameLobbyChatMessage(string senderName, string message, bool fromMe)
  {
    string line = (fromMe ? "(me) " : string.Empty) + senderName + ": " + message;
    chatText.text = string.IsNullOrEmpty(chatText.text) ? line : chatText.text + "\n" + line;
  }

  // The chat field: sends the text to the lobby's channel.
  public void SendChatMessage(string text)
  {
    if (gameLobbyId != null)
      NetworkManagerWiz.Instance().PublishMessage(gameLobbyId, text);
  }
}

// Told by a LobbyManager.GameLobby what changes in it.
public interface IGameLobbyListener
{
  void OnGameLobbyStateChanged(LobbyManager.GameLobby gameLobby);
  // gameLobby is null when no lobby is matchmaking.
  void OnGameLobbyMatchmakingChanged(LobbyManager.GameLobby gameLobby);
  void OnGameLobbyChatMessage(string senderName, string message, bool fromMe);
}

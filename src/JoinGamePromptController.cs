using UnityEngine;
using UnityEngine.UI;

// Asks the player whether to join the lobby a friend invites them to.
public class JoinGamePromptController : MonoBehaviour
{
  private static JoinGamePromptController _instance = null;
  public static JoinGamePromptController Instance() { return _instance; }

  // Set in the scene
  public Text promptText;

  string lobbyId;

  void Awake()
  {
    DontDestroyOnLoad(this.gameObject);
    _instance = this;
  }

  public void DoFriendPrompt(NetworkManagerWiz.FriendStatus friendStatus, string lobbyId)
  {
    this.lobbyId = lobbyId;
    promptText.text = friendStatus.displayName + " invites you to lobby " + lobbyId;
  }

  // The accept button
  public void Accept()
  {
    if (lobbyId == null)
      return;
    promptText.text = string.Empty;
    LobbyManager.Instance().TryGameLobby(lobbyId);
    lobbyId = null;
  }
}

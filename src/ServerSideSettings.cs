// Settings the game server would hand out; plain values here.
public class ServerSideSettings
{
  static readonly ServerSideSettings current = new ServerSideSettings();
  public static ServerSideSettings CurrentSettings() { return current; }

  int maxGameLobbyCapacity = 4;
  public int MaxGameLobbyCapacity() { return maxGameLobbyCapacity; }
}

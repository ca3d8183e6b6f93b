using UnityEngine;

public enum MenuType { START, CHARACTER }

// Keeps track of which menu is open; the game starts in the start menu.
public class MenusManager : MonoBehaviour
{
  private static MenusManager _instance = null;
  public static MenusManager Instance() { return _instance; }

  MenuType curMenuType = MenuType.START;

  void Awake()
  {
    DontDestroyOnLoad(this.gameObject);
    _instance = this;
  }

  public MenuType GetCurMenuType() { return curMenuType; }

  public void OpenMenu(MenuType menuType) { curMenuType = menuType; }
}

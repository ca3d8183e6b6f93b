using UnityEngine;
using UnityEngine.UI;

// Attach this script to a text UI and add an id. It will replace the text in the UI with a localized string.
public class LocalizedString : MonoBehaviour
{
  // This id is replaced with the localized text
  [SerializeField]
  string id;
  // If true, display the string in all caps (using string.ToUpper()) before showing it.
  [SerializeField]
  bool allCaps = true;

  // On start, try to set the text of the UI text to the proper localized string.
  void Start()
  {
    // Does nothing if there is no Text component or the id has no localized string, so the text
    // set in the editor stays.
    Text textObject = GetComponent<Text>();
    if (textObject != null)
    {
      string localized = Localizer.String(id, allCaps);
      if (string.IsNullOrEmpty(localized) == false)
      {
        textObject.text = localized;
      }
    }
  }
}

public class Localizer : MonoBehaviour
{
  /// <summary>
  /// Placeholder keys: index 0 is "_placeholder_", index 1 is "_placeholder2_", index 2 is
  /// "_placeholder3_", and so on.
  /// </summary>
  const string placeholderText = "_placeholder{0}_";

  [System.Serializable]
  public class Entry
  {
    public string id;
    public string English;
    public string French;
    public string German;
    public string Korean;
    public string Portuguese;
    public string Russian;
    public string Spanish;
    public string Chinese;
  }

  [SerializeField]
  SystemLanguage overrideLanguage;
  [SerializeField]
  Entry[] entries;

  static Localizer _singleton;
  void Awake()
  {
    DontDestroyOnLoad(this.gameObject);
    _singleton = this;
  }

  public static SystemLanguage CurrentSystemLanguage()
  {
    // Needs Awake to have run first; _singleton is null before that.
    if (_singleton.overrideLanguage != SystemLanguage.Unknown)
      return _singleton.overrideLanguage;
    return Application.systemLanguage;
  }

  public static string Translate(Entry e, SystemLanguage language = SystemLanguage.Unknown)
  {
    if (language == SystemLanguage.Unknown)
      language = CurrentSystemLanguage();
    string final = string.Empty;
    switch (language)
    {
    case SystemLanguage.English:
      final = e.English;
      break;
    case SystemLanguage.French:
      final = e.French;
      break;
    case SystemLanguage.German:
      final = e.German;
      break;
    case SystemLanguage.Korean:
      final = e.Korean;
      break;
    case SystemLanguage.Portuguese:
      final = e.Portuguese;
      break;
    case SystemLanguage.Russian:
      final = e.Russian;
      break;
    case SystemLanguage.Spanish:
      final = e.Spanish;
      break;
    case SystemLanguage.ChineseSimplified:
    case SystemLanguage.ChineseTraditional:
    case SystemLanguage.Chinese:
      final = e.Chinese;
      break;
    default:
      final = e.English;
      break;
    }
    // An empty translation falls back to English.
    if (string.IsNullOrEmpty(final))
    {
      final = e.English;
    }
    return final;
  }

  // Get a string with the given ID. If allcaps is true, forces the return to be all caps.
  // If you pass in string array replacements, then it will replace the keys of '_placeholder_','_placeholder2_',...,'_placeholder{n+1}_'
  // with replacements[0],replacements[1],...,replacements[n]
  public static string String(string id, bool allcaps, params string[] replacements)
  {
    SystemLanguage language = CurrentSystemLanguage();
    string final = string.Empty;
    // The scan continues after a match, so if an id appears twice the last entry wins. An unknown
    // id yields an empty string, and unlike Translate there is no English fallback here.
    foreach (var entry in _singleton.entries)
    {
      if (string.Equals(id, entry.id))
      {
        switch (language)
        {
        case SystemLanguage.English:
          final = entry.English;
          break;
        case SystemLanguage.French:
          final = entry.French;
          break;
        case SystemLanguage.German:
          final = entry.German;
          break;
        case SystemLanguage.Korean:
          final = entry.Korean;
          break;
        case SystemLanguage.Portuguese:
          final = entry.Portuguese;
          break;
        case SystemLanguage.Russian:
          final = entry.Russian;
          break;
        case SystemLanguage.Spanish:
          final = entry.Spanish;
          break;
        case SystemLanguage.ChineseSimplified:
        case SystemLanguage.ChineseTraditional:
        case SystemLanguage.Chinese:
          final = entry.Chinese;
          break;
        default:
          final = entry.English;
          break;
        }
      }
    }
    if (replacements.Length > 0)
    {
      for (int i = 0; i < replacements.Length; ++i)
      {
        final = final.Replace(string.Format(placeholderText, i == 0 ? "" : (i + 1).ToString()), replacements[i]);
      }
    }
    if (allcaps)
    {
      return final.ToUpper();
    }
    return final;
  }
}

/*
 * Loads entry data into the scene's Localizer through JsonUtility.FromJsonOverwrite, then checks
 * placeholder filling, all-caps output, missing ids, the override language, English fallback and a
 * LocalizedString label set at start.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LocalizerTests : SceneTest
{
  /// <summary>
  /// The second test swaps 'Unknown' for 'French' to switch the override language.
  /// </summary>
  const string Data = "{'overrideLanguage':'Unknown','entries':[" +
    "{'id':'t1','English':'_placeholder_ beat _placeholder2_','French':'_placeholder_ a battu _placeholder2_'}," +
    "{'id':'t2','English':'Ready','French':''}]}";

  Localizer Load(string data)
  {
    StartGame(waitForChat: false);
    var localizer = Object.FindObjectsOfType<Localizer>()[0];
    JsonUtility.FromJsonOverwrite(data, localizer);
    return localizer;
  }

  [Fact]
  public void StringsFillPlaceholdersAndCanBeAllCaps()
  {
    Load(Data);
    Assert.Equal("ANN BEAT BOB", Localizer.String("t1", true, "Ann", "Bob"));
    // With one argument only the first placeholder is filled and the second is left in place.
    Assert.Equal("Ann beat _placeholder2_", Localizer.String("t1", false, "Ann"));
    Assert.Equal(string.Empty, Localizer.String("nope", false));
  }

  [Fact]
  public void TheOverrideLanguageWinsAndTranslateFallsBackToEnglish()
  {
    Load(Data.Replace("Unknown", "French"));
    Assert.Equal("Ann a battu Bob", Localizer.String("t1", false, "Ann", "Bob"));
    var entry = JsonUtility.FromJson<Localizer.Entry>("{'id':'t2','English':'Ready','French':''}");
    // The French text is empty, so Translate returns the English one.
    Assert.Equal("Ready", Localizer.Translate(entry));
  }

  [Fact]
  public void ALocalizedStringSetsItsTextAtStart()
  {
    Load(Data);
    var label = new GameObject("Label");
    var text = label.AddComponent<Text>();
    JsonUtility.FromJsonOverwrite("{'id':'t2','allCaps':true}", label.AddComponent<LocalizedString>());
    // A zero-length frame is enough to run the label's start.
    Engine.Frame(0);
    Assert.Equal("READY", text.text);
  }
}

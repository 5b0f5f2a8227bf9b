/*
 * Checks that AppLanguage.Apply takes the texts from the chosen edition, whatever Windows culture
 * it is given, and that an unknown choice or FollowWindows uses that Windows culture instead. Both
 * culture properties are saved first and put back in the finally block, so later tests see the
 * culture they started with.
 */
using System.Globalization;

namespace NasDesk.Tests;

// AppLanguage.Apply sets the process-wide UI culture: run apart from the other tests and put it back.
[Collection(nameof(DataFolder))]
public class LanguageTests
{
    [Fact]
    public void TheChosenEditionPicksTheTextsAndAnUnknownChoiceFollowsWindows()
    {
        CultureInfo current = CultureInfo.CurrentUICulture, fallback = CultureInfo.DefaultThreadCurrentUICulture!;
        CultureInfo danishWindows = new("da-DK"), englishWindows = new("en-US");
        try
        {
            // An explicit "da" wins over English Windows, so the Danish word and plural form are
            // returned.
            AppLanguage.Apply("da", englishWindows);
            Assert.Equal(("Mørk", "3 diskenheder"), (UiText.Get("ThemeDark"), UiText.Format("VolumeCountMany", 3)));
            AppLanguage.Apply("en", danishWindows);
            Assert.Equal(("Dark", "3 volumes"), (UiText.Get("ThemeDark"), UiText.Format("VolumeCountMany", 3)));
            // "fr" is not an edition, so the Danish Windows culture decides and the Danish text
            // comes back.
            AppLanguage.Apply("fr", danishWindows);
            Assert.Equal("Mørk", UiText.Get("ThemeDark"));
            AppLanguage.Apply(AppLanguage.FollowWindows, englishWindows);
            Assert.Equal("Dark", UiText.Get("ThemeDark"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = current;
            CultureInfo.DefaultThreadCurrentUICulture = fallback;
        }
    }
}

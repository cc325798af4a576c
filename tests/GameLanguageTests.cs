/*
 * Tests how GameLanguage reads and writes the language slot in the settings file that the
 * TestFiles base class points RC_SETTINGS_FILE at. Each test writes that file by hand first, then
 * checks what the code reads from it or leaves in it.
 */
using System.Globalization;
using Xunit;

namespace RatchetClankInstaller.Tests;

public class GameLanguageTests : TestFiles
{
    [Fact]
    public void SystemDefaultReadsTheSavedSlotAndFallsBackToTheSystemLanguageOnSlotOne()
    {
        // The language line is indented and follows another key, so this checks that the slot is
        // found with leading spaces; slot 3 gives "de".
        File.WriteAllText(Settings, "volume = 3\n  language = 3\n");
        Assert.Equal("de", GameLanguage.SystemDefault().Code);

        // CurrentUICulture is changed only for this check and put back in finally, so later tests
        // do not see Italian.
        CultureInfo before = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo("it-IT");
        try
        {
            // Slot 1 gives no fixed language: the code takes the UI culture instead, so "it-IT"
            // gives "it".
            File.WriteAllText(Settings, "language = 1\n");
            Assert.Equal("it", GameLanguage.SystemDefault().Code);
        }
        finally { CultureInfo.CurrentUICulture = before; }
    }

    [Fact]
    public void SaveStartupLanguageReplacesEveryLanguageLineOrAppendsOne()
    {
        // Three language lines are given: a plain one, one with a leading space and one with no
        // spaces around "=". All three are rewritten with French's slot 2, and the "\n" line ends
        // are kept.
        File.WriteAllText(Settings, "language = 4\nvolume = 3\n language=0\n");
        GameLanguage.FromCode("fr").SaveStartupLanguage();
        Assert.Equal("language = 2\nvolume = 3\nlanguage = 2\n", File.ReadAllText(Settings));

        // This file has no language line, so one is appended. The blank last line is dropped, and
        // the lines come back ending in Environment.NewLine.
        File.WriteAllText(Settings, "volume = 3\n\n");
        GameLanguage.FromCode("it").SaveStartupLanguage();
        Assert.Equal("volume = 3" + Environment.NewLine + "language = 5" + Environment.NewLine, File.ReadAllText(Settings));
        // Root should still hold only settings.toml, so saving must leave no second file beside
        // it.
        Assert.Single(Directory.GetFiles(Root));
    }
}

/*
 * Defines the five selectable game languages, each tied to a numeric slot, and reads or writes
 * that slot as the `language` line of a settings file. The settings file is found through the
 * RC_SETTINGS_FILE environment variable or, failing that, under the user's application data
 * folder. Reading the startup language falls back to the UI culture and then to English. Two small
 * records carry install progress and results.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RatchetClankInstaller;

internal sealed record GameLanguage(string Code, string Name, uint Slot)
{
    internal static readonly GameLanguage[] All =
    [
        new("en", "English", 0),
        new("fr", "Français", 2),
        new("de", "Deutsch", 3),
        new("es", "Español", 4),
        new("it", "Italiano", 5)
    ];

    /// <summary>
    /// Matching ignores case, so "FR" gives Français; any unknown code throws.
    /// </summary>
    internal static GameLanguage FromCode(string code) => All.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("Idioma no válido. Usa en, fr, de, es o it.");

    internal static GameLanguage SystemDefault()
    {
        try
        {
            string settings = SettingsPath();
            if (File.Exists(settings))
            {
                // Only a line holding just digits counts, so "language = 3" gives slot 3
                // (Deutsch), while slot 1 matches no entry and falls through to the culture check.
                Match match = Regex.Match(
                    File.ReadAllText(settings),
                    @"(?m)^\s*language\s*=\s*(\d+)\s*$",
                    RegexOptions.None,
                    TimeSpan.FromSeconds(1));
                if (match.Success && uint.TryParse(match.Groups[1].Value, out uint slot))
                {
                    GameLanguage? configured = All.FirstOrDefault(x => x.Slot == slot);
                    if (configured is not null) return configured;
                }
            }
        }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
        // A UI culture of "it" picks Italiano; a culture with no entry here picks English.
        return All.FirstOrDefault(x => x.Code == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? All[0];
    }
    public override string ToString() => Name;

    internal void SaveStartupLanguage()
    {
        string path = SettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string original = File.Exists(path) ? File.ReadAllText(path) : "";
        string line = "language = " + Slot.ToString(CultureInfo.InvariantCulture);
        // If a language line exists, every such line is replaced; otherwise the line is appended
        // after trimming trailing newlines.
        string updated = Regex.IsMatch(original, @"(?m)^\s*language\s*=")
            ? Regex.Replace(original, @"(?m)^\s*language\s*=.*$", line, RegexOptions.None, TimeSpan.FromSeconds(1))
            : original.TrimEnd('\r', '\n') + (original.Length > 0 ? Environment.NewLine : "") + line + Environment.NewLine;
        // The text is written to a uniquely named temporary file and then moved over the target,
        // so a failed write cannot leave the settings half-written. The finally block removes the
        // temporary file if the move did not happen.
        string temporary = path + ".installer-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, updated, new UTF8Encoding(false));
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static string SettingsPath()
    {
        string? configured = Environment.GetEnvironmentVariable("RC_SETTINGS_FILE");
        // An empty value, whitespace, or "0" ignores the override.
        if (!string.IsNullOrWhiteSpace(configured) && configured != "0") return Path.GetFullPath(configured);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ratchet_clank", "settings.toml");
    }
}

internal sealed record InstallProgress(string Message, int Percent);
internal sealed record InstallResult(string Game, string? Dlss5Warning);

/*
 * Installs a graphics add-on beside a game executable, then sets fixed values in the config files
 * the installer leaves there. It unpacks a runtime archive embedded as a manifest resource and
 * checks three of its files against fixed SHA-256 digests. It then downloads an installer script
 * and a feeder archive, checks the archive's digest, and runs the script through PowerShell with
 * every path passed as an argument. After a zero exit code, six expected files must exist in the
 * game's folder. SetSetting then forces one key per call, each call reading and rewriting the
 * whole file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace RatchetClankInstaller;

internal static class Dlss5Setup
{
    private const string ScriptUrl = "https://feeder.example/DLSS5-Feeder/3c09eab/tools/Install-DLSS5Feeder.ps1";
    private const string FeederUrl = "https://feeder.example/DLSS5-Feeder/releases/download/v1.19.0/DLSS5-Feeder-1.19.0.zip";
    private const string FeederSha256 = "9cc19e28f8fb4e216ea61621fdf6443e207e338ec639979ab335503c75f48f36";
    private const string DlssNrSha256 = "6eb209e764f39872625debd6abaf45e2bb6322f6f270f781f70c059ae30b3927";
    private const string DlssSha256 = "3975567b8943c53acce397f2b72380092f84f162d00b0d2c7d08a1025c563983";
    private const string RenoDxSha256 = "dcd93881e976ad033d83c2bb01f4bc3e4ddc59c15fe0dd4ca165bc5fc7d1ac68";

    /// <summary>
    /// InstallAsync throws when this resource is absent, so callers can check this first.
    /// </summary>
    internal static bool IsBundled => System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceInfo("Dlss5Runtime.zip") is not null;

    /// <summary>
    /// game is the full path of the executable; its directory receives the installed files and any
    /// failure log. stage is a working folder that gains a "dlss5" subfolder.
    /// </summary>
    internal static async Task InstallAsync(string game, string stage, CancellationToken token)
    {
        var directory = Path.Combine(stage, "dlss5");
        Directory.CreateDirectory(directory);
        var installer = Path.Combine(directory, "Install-DLSS5Feeder.ps1");
        var feeder = Path.Combine(directory, "DLSS5-Feeder-1.19.0.zip");
        var local = Path.Combine(directory, "local");
        Directory.CreateDirectory(local);
        // The inner using block closes the written zip before extraction reads it.
        // ExtractToDirectory without overwrite throws if local already holds a same-named file.
        using (var embedded = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Dlss5Runtime.zip") ?? throw new InvalidOperationException("Esta compilación no contiene el runtime DLSS 5 personal."))
        using (var archive = File.Create(Path.Combine(directory, "Dlss5Runtime.zip"))) await embedded.CopyToAsync(archive, token);
        ZipFile.ExtractToDirectory(Path.Combine(directory, "Dlss5Runtime.zip"), local);
        // Each check throws on a missing file or a digest mismatch, so the network steps run only
        // after all three pass.
        await Verify(local, "nvngx_dlssnr.dll", DlssNrSha256, token);
        await Verify(local, "nvngx_dlss.dll", DlssSha256, token);
        await Verify(local, "renodx-dlss5.addon64", RenoDxSha256, token);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RatchetClankInstaller/1.3.0");
        await Download(http, ScriptUrl, installer, token);
        await Download(http, FeederUrl, feeder, token);
        using var feederFile = File.OpenRead(feeder);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case.
        if (!Convert.ToHexString(await SHA256.HashDataAsync(feederFile, token)).Equals(FeederSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("La descarga del feeder no coincide con el SHA-256 publicado por su autor.");
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // ArgumentList passes each element as its own argument, so paths containing spaces arrive
        // intact.
        foreach (var value in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", installer,
            "-GameExe", game, "-Api", "Vulkan", "-Consumer", "RenoDX", "-FeederZip", feeder, "-LocalFiles", local,
            "-DlssNrDll", Path.Combine(local, "nvngx_dlssnr.dll"), "-DlssDll", Path.Combine(local, "nvngx_dlss.dll"),
            "-RenoDxAddon", Path.Combine(local, "renodx-dlss5.addon64"), "-Yes", "-NoPause" })
            process.StartInfo.ArgumentList.Add(value);
        process.Start();
        // On cancellation the whole process tree is killed; exceptions are swallowed because the
        // process may exit between the HasExited check and Kill.
        using var _ = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch { } });
        // Both pipes are drained concurrently before the wait, so a full output buffer cannot
        // stall the script.
        var output = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        await process.WaitForExitAsync(token);
        var log = (await output + "\n" + await error).Trim();
        var gameDirectory = Path.GetDirectoryName(game)!;
        if (process.ExitCode != 0)
        {
            File.WriteAllText(Path.Combine(gameDirectory, "dlss5-install.log"), log);
            // The slice keeps the last 400 characters at most: a 1000-character log keeps
            // characters 600 to 999, and a 50-character log is kept whole.
            throw new InvalidOperationException($"El instalador oficial del feeder devolvió {process.ExitCode}. {log[^Math.Min(400, log.Length)..]}");
        }
        foreach (var file in new[] { "dlss5-feed.addon64", "renodx-dlss5.addon64", "nvngx_dlssnr.dll", "nvngx_dlss.dll", "ReShade.ini", "ReShadePreset.ini" })
            if (!File.Exists(Path.Combine(gameDirectory, file))) throw new InvalidOperationException($"La instalación de DLSS 5 no produjo {file}.");
        var feedConfig = Path.Combine(gameDirectory, "dlss5-feed.cfg");
        // Defaults are written only when the file is absent; the four calls below then force these
        // keys whatever an existing file held.
        if (!File.Exists(feedConfig)) File.WriteAllText(feedConfig, "enabled=1\nmode=0\npreset=0\nrc_profile=0\n");
        SetSetting(feedConfig, null, "enabled", "1");
        SetSetting(feedConfig, null, "mode", "0");
        SetSetting(feedConfig, null, "rc_profile", "0");
        SetSetting(feedConfig, null, "preset", "0");
        var reShade = Path.Combine(gameDirectory, "ReShade.ini");
        SetSetting(reShade, "OVERLAY", "TutorialProgress", "4");
        SetSetting(reShade, "OVERLAY", "ShowFPS", "0");
        SetSetting(reShade, "OVERLAY", "ShowFrameTime", "0");
        SetSetting(reShade, "OVERLAY", "ShowClock", "0");
        SetSetting(reShade, "OVERLAY", "ShowPresetName", "0");
        SetSetting(reShade, "OVERLAY", "ShowScreenshotMessage", "0");
        SetSetting(reShade, "INPUT", "KeyOverlay", "0,0,0,0");
    }

    private static async Task Download(HttpClient http, string url, string path, CancellationToken token)
    {
        // ResponseHeadersRead streams the body to disk instead of buffering it in memory;
        // EnsureSuccessStatusCode throws on a non-success status.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(token);
        using var output = File.Create(path);
        await input.CopyToAsync(output, token);
    }

    private static async Task Verify(string folder, string name, string expected, CancellationToken token)
    {
        var path = Path.Combine(folder, name);
        if (!File.Exists(path)) throw new InvalidOperationException($"Falta el runtime {name}.");
        using var file = File.OpenRead(path);
        if (!Convert.ToHexString(await SHA256.HashDataAsync(file, token)).Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"El runtime {name} no coincide con la instalación comprobada.");
    }

    /// <summary>
    /// A null section searches the whole file. The file must already exist. Only the first matching
    /// key is replaced, and it is rewritten with the casing given here. Example: with lines "[A]",
    /// "x=1", "[B]", setting y in A gives start 1 and end 2, finds no match, and inserts "y=v"
    /// before "[B]".
    /// </summary>
    private static void SetSetting(string path, string? section, string key, string value)
    {
        var lines = File.ReadAllLines(path).ToList();
        var start = 0;
        var end = lines.Count;
        if (section is not null)
        {
            start = lines.FindIndex(line => line.Trim().Equals($"[{section}]", StringComparison.OrdinalIgnoreCase));
            // A missing header is appended. Start then moves past it and end becomes the list
            // count, so the key lands right after the new header.
            if (start < 0) { lines.Add($"[{section}]"); start = lines.Count - 1; }
            start++;
            // The scan stops at the next line that starts a section, ignoring leading spaces.
            end = lines.FindIndex(start, line => line.TrimStart().StartsWith('['));
            if (end < 0) end = lines.Count;
        }
        for (var i = start; i < end; i++)
        {
            var separator = lines[i].IndexOf('=');
            if (separator >= 0 && lines[i][..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = $"{key}={value}";
                File.WriteAllLines(path, lines);
                return;
            }
        }
        lines.Insert(end, $"{key}={value}");
        File.WriteAllLines(path, lines);
    }
}

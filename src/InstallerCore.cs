/*
 * Installs a game from a user-chosen ISO into an empty folder. It validates the inputs and free
 * space, unpacks an embedded zip into a staging folder, and runs the bundled extractor three times
 * (identify, extract, verify), mapping its JSON progress lines onto a 0–100 scale. The results are
 * then moved into the destination, and each moved item is recorded so that a later failure or
 * cancellation deletes them in reverse order. The staging folder is removed on every path, and the
 * optional steps at the end report their problems without undoing the install.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;


namespace RatchetClankInstaller;

internal static class InstallerCore
{
    internal const string GameName = "Ratchet & Clank.exe";
    private const string ExtractorName = "Extraer datos.exe";

    /// <summary>
    /// Picks the argument matching language.Code; any code other than en, fr, de or it falls back
    /// to the first (Spanish) string.
    /// </summary>
    private static string L(GameLanguage language, string es, string en, string fr, string de, string it) => language.Code switch { "en" => en, "fr" => fr, "de" => de, "it" => it, _ => es };

    internal static async Task<InstallResult> InstallAsync(string isoInput, string destinationInput, bool desktopShortcut, bool installDlss5, GameLanguage language, IProgress<InstallProgress>? progress, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(isoInput) || string.IsNullOrWhiteSpace(destinationInput)) throw new InvalidOperationException("Selecciona la ISO y la carpeta donde instalar el juego.");
        // Trimming whitespace and then quotes accepts paths pasted with surrounding quotes;
        // GetFullPath resolves relative input against the current directory.
        string iso = Path.GetFullPath(isoInput.Trim().Trim('"'));
        string destination = Path.GetFullPath(destinationInput.Trim().Trim('"'));
        if (!File.Exists(iso) || !iso.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Selecciona un archivo ISO existente.");
        // Compares the root with the whole path after dropping trailing separators, so "D:\"
        // equals its own root and is rejected, while "D:\Games" passes.
        if (Path.GetPathRoot(destination)?.TrimEnd(Path.DirectorySeparatorChar) == destination.TrimEnd(Path.DirectorySeparatorChar)) throw new InvalidOperationException("Elige una carpeta para el juego, no la raíz de una unidad.");
        // A folder that does not exist yet passes this check and is created below.
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) throw new InvalidOperationException("La carpeta de destino debe estar vacía. Elige una carpeta nueva o vacía.");
        // The ISO size plus a 1.5 GB margin; for example, a 7,000,000,000-byte ISO needs
        // 8,500,000,000 bytes, shown as "8.5 GB" in decimal gigabytes.
        long requiredSpace = new FileInfo(iso).Length + 1_500_000_000L;
        var destinationDrive = new DriveInfo(Path.GetPathRoot(destination)!);
        if (destinationDrive.AvailableFreeSpace < requiredSpace) throw new InvalidOperationException($"Se necesitan al menos {requiredSpace / 1_000_000_000.0:F1} GB libres en la unidad de destino.");
        Directory.CreateDirectory(destination);

        // Staging inside the destination keeps everything on one volume, which the later
        // Directory.Move calls need, since they cannot move across volumes.
        string stage = Path.Combine(destination, ".instalacion-" + Guid.NewGuid().ToString("N"));
        string package = Path.Combine(stage, "paquete");
        string data = Path.Combine(stage, "Data");
        // Only the paths listed here are deleted on failure; the destination folder itself is left
        // in place.
        var committed = new List<string>();
        try
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new InstallProgress(L(language, "Preparando los archivos del juego…", "Preparing game files…", "Préparation des fichiers du jeu…", "Spieldateien werden vorbereitet…", "Preparazione dei file di gioco…"), 1));
            Directory.CreateDirectory(package);
            using (Stream zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("GameBundle.zip") ?? throw new InvalidOperationException("El instalador no contiene los archivos del juego."))
                using (var archive = new ZipArchive(zip)) archive.ExtractToDirectory(package);
            // Exactly one game executable must exist anywhere in the unpacked zip, and its folder
            // becomes packageRoot, so the zip may wrap its files in a subfolder.
            string[] executableFiles = Directory.GetFiles(package, GameName, SearchOption.AllDirectories);
            if (executableFiles.Length != 1) throw new InvalidOperationException("El paquete del instalador está incompleto.");
            string packageRoot = Path.GetDirectoryName(executableFiles[0])!;
            string extractor = Path.Combine(packageRoot, ExtractorName);
            if (!File.Exists(extractor) || !Directory.Exists(Path.Combine(packageRoot, "assets", "shaders"))) throw new InvalidOperationException("Faltan el extractor o los shaders del juego.");

            progress?.Report(new InstallProgress(L(language, "Comprobando la ISO…", "Checking the ISO…", "Vérification de l'ISO…", "ISO wird geprüft…", "Verifica della ISO…"), 3));
            // Each run gets its own percent band (3–5, 8–87, 90–98), so the overall progress keeps
            // rising across the three calls.
            await RunExtractor(extractor, ["identify", "--iso", iso, "--json"], progress, 3, 5, language, token);
            progress?.Report(new InstallProgress(L(language, "Extrayendo y comprobando los datos…", "Extracting and checking game data…", "Extraction et vérification des données…", "Spieldaten werden extrahiert und geprüft…", "Estrazione e verifica dei dati…"), 8));
            await RunExtractor(extractor, ["extract", "--iso", iso, "--out", data, "--json"], progress, 8, 87, language, token);
            // These two outputs must exist before verify runs; a zero exit code alone is not
            // accepted as success.
            if (!File.Exists(Path.Combine(data, "extract-info.json")) || !File.Exists(Path.Combine(data, "toc.bin"))) throw new InvalidOperationException("La extracción no produjo todos los archivos necesarios.");
            progress?.Report(new InstallProgress(L(language, "Verificando la instalación…", "Verifying installation…", "Vérification de l'installation…", "Installation wird überprüft…", "Verifica dell'installazione…"), 90));
            await RunExtractor(extractor, ["verify", "--out", data, "--json"], progress, 90, 98, language, token);

            // This is the last cancellation check before the commit; the moves below do not
            // observe the token.
            token.ThrowIfCancellationRequested();
            // Only top-level files move, including the extractor. Of the subfolders, only assets
            // moves; any others stay in the stage and are deleted with it.
            foreach (string file in Directory.GetFiles(packageRoot))
            {
                string target = Path.Combine(destination, Path.GetFileName(file));
                File.Move(file, target);
                committed.Add(target);
            }
            string targetAssets = Path.Combine(destination, "assets");
            Directory.Move(Path.Combine(packageRoot, "assets"), targetAssets);
            committed.Add(targetAssets);
            string targetData = Path.Combine(destination, "Data");
            Directory.Move(data, targetData);
            committed.Add(targetData);

            // This points at the executable already moved into the destination.
            string game = Path.Combine(destination, GameName);
            string? dlss5Warning = null;
            if (installDlss5)
            {
                // Cancellation is rethrown so the whole install rolls back. Any other failure
                // becomes dlss5Warning, which replaces the completion message and is returned with
                // the result.
                try
                {
                    progress?.Report(new InstallProgress(L(language, "Instalando DLSS 5 y sus componentes…", "Installing DLSS 5 and its components…", "Installation de DLSS 5 et de ses composants…", "DLSS 5 und Komponenten werden installiert…", "Installazione di DLSS 5 e dei suoi componenti…"), 99));
                    // The stage still exists at this point; the finally block removes it
                    // afterwards.
                    await Dlss5Setup.InstallAsync(game, stage, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { dlss5Warning = L(language, "El juego se instaló, pero DLSS 5 no pudo completarse: ", "The game was installed, but DLSS 5 could not be completed: ", "Le jeu est installé, mais DLSS 5 n'a pas pu être terminé : ", "Das Spiel wurde installiert, aber DLSS 5 konnte nicht abgeschlossen werden: ", "Il gioco è installato, ma DLSS 5 non è stato completato: ") + ex.Message; }
            }
            if (desktopShortcut)
            {
                // A shortcut failure is reported at 99 percent and the install still completes.
                try { CreateShortcut(game, destination); }
                catch (Exception ex) { progress?.Report(new InstallProgress(L(language, "Juego instalado; no se pudo crear el acceso directo: ", "Game installed; desktop shortcut could not be created: ", "Jeu installé ; impossible de créer le raccourci : ", "Spiel installiert; Desktopverknüpfung konnte nicht erstellt werden: ", "Gioco installato; impossibile creare il collegamento: ") + ex.Message, 99)); }
            }
            // The language is saved only when everything before it succeeded.
            language.SaveStartupLanguage();
            progress?.Report(new InstallProgress(dlss5Warning ?? L(language, "Instalación terminada. Ya puedes abrir Ratchet & Clank.exe.", "Installation complete. You can now open Ratchet & Clank.exe.", "Installation terminée. Tu peux ouvrir Ratchet & Clank.exe.", "Installation abgeschlossen. Ratchet & Clank.exe kann jetzt gestartet werden.", "Installazione completata. Ora puoi aprire Ratchet & Clank.exe."), 100));
            return new InstallResult(game, dlss5Warning);
        }
        catch
        {
            // Deletes in reverse commit order (Data, then assets, then the files). Cleanup errors
            // are swallowed so that throw rethrows the original exception.
            foreach (string path in committed.AsEnumerable().Reverse())
            {
                try { if (File.Exists(path)) File.Delete(path); else if (Directory.Exists(path)) Directory.Delete(path, true); }
                catch { }
            }
            throw;
        }
        finally
        {
            // This runs on success as well, removing leftover package folders and anything
            // Dlss5Setup left in the stage.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
        }
    }

    /// <summary>
    /// Runs the extractor and turns its JSON stdout lines into progress reports inside the from–to
    /// band. It throws on a nonzero exit code, using the tool's last reported error if there was
    /// one, or else its stderr.
    /// </summary>
    private static async Task RunExtractor(string extractor, IReadOnlyList<string> arguments, IProgress<InstallProgress>? progress, int from, int to, GameLanguage language, CancellationToken token)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo(extractor) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true } };
        // ArgumentList passes each argument separately, so paths with spaces need no manual
        // quoting.
        foreach (string argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        process.Start();
        // Cancellation kills the process and its descendants; exceptions are ignored because the
        // process may exit between the check and the kill.
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch { } });
        // Stderr is drained concurrently, because reading it only after stdout could stall if the
        // tool filled the stderr pipe.
        var errorTask = process.StandardError.ReadToEndAsync(token);
        string lastError = "";
        // ReadLineAsync returns null at the end of the stream, which ends the loop; non-JSON lines
        // throw JsonException and are skipped.
        while (await process.StandardOutput.ReadLineAsync(token) is { } line)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(line);
                JsonElement root = document.RootElement;
                if (!root.TryGetProperty("type", out JsonElement typeValue)) continue;
                // Later error lines overwrite earlier ones, so the message in the exception is the
                // last one reported.
                if (typeValue.GetString() == "error" && root.TryGetProperty("message", out JsonElement err)) lastError = err.GetString() ?? "";
                if (typeValue.GetString() != "progress") continue;
                string stage = root.TryGetProperty("stage", out JsonElement s) ? s.GetString() ?? "" : "";
                long done = root.TryGetProperty("done", out JsonElement d) ? d.GetInt64() : 0;
                long total = root.TryGetProperty("total", out JsonElement t) ? t.GetInt64() : 0;
                // Example with the 8–87 band: done 50 of total 200 gives 8 + round(79 × 0.25) = 8
                // + 20 = 28. Clamping caps the result at to, and a zero total reports from.
                int percent = total > 0 ? from + (int)Math.Round((to - from) * Math.Clamp((double)done / total, 0d, 1d)) : from;
                string message = stage switch
                {
                    "identify" => L(language, "Comprobando la ISO…", "Checking the ISO…", "Vérification de l'ISO…", "ISO wird geprüft…", "Verifica della ISO…"),
                    "copy" => L(language, "Extrayendo los datos del juego…", "Extracting game data…", "Extraction des données du jeu…", "Spieldaten werden extrahiert…", "Estrazione dei dati del gioco…"),
                    "prepare" => L(language, "Preparando los datos del juego…", "Preparing game data…", "Préparation des données du jeu…", "Spieldaten werden vorbereitet…", "Preparazione dei dati del gioco…"),
                    "verify" => L(language, "Verificando los datos del juego…", "Verifying game data…", "Vérification des données du jeu…", "Spieldaten werden überprüft…", "Verifica dei dati del gioco…"),
                    _ => L(language, "Instalando…", "Installing…", "Installation…", "Installation läuft…", "Installazione…")
                };
                progress?.Report(new InstallProgress(message, percent));
            }
            catch (JsonException) { }
        }
        // Stdout has closed by this point, so this only waits for the exit code.
        await process.WaitForExitAsync(token);
        string toolError = await errorTask;
        // The structured error is preferred; the trimmed stderr text is used only when no error
        // line arrived.
        if (process.ExitCode != 0) throw new InvalidOperationException($"No se pudo completar la operación con la ISO (código {process.ExitCode}). {(!string.IsNullOrWhiteSpace(lastError) ? lastError : toolError.Trim())}");
    }

    private static void CreateShortcut(string game, string destination)
    {
        // Uses the Windows Script Host COM shell; GetTypeFromProgID returns null when that ProgID
        // is not registered.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows no permite crear accesos directos.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        dynamic shortcut = shell.CreateShortcut(Path.Combine(desktop, "Ratchet & Clank.lnk"));
        shortcut.TargetPath = game;
        shortcut.Arguments = "";
        shortcut.Description = "Ratchet & Clank PC";
        shortcut.WorkingDirectory = destination;
        // Takes the first icon embedded in the executable.
        shortcut.IconLocation = game + ",0";
        shortcut.Save();
    }
}

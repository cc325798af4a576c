/*
 * Builds the installer window and runs one install at a time from it. The constructor creates
 * every control with fixed Spanish text, then ApplyLanguage replaces that text with the selected
 * language through T, and LayoutUi places the controls in pixels scaled by U. It lays out the same
 * way again on every resize. InstallClicked passes the chosen ISO, folder, options and language to
 * InstallerCore.InstallAsync. It shows progress on the meter and status label, and enables Play
 * once a game path comes back. The field running is non-null only while an install is in flight.
 * The Close button and window closing check it, so they cancel the install rather than close the
 * form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace RatchetClankInstaller;

/// <summary>
/// The window holds a shell panel centred on a gradient background, with the brand column on the
/// left and the content column on the right.
/// </summary>
internal sealed class InstallForm : Form
{
    /// <summary>
    /// These colours are shared by the controls and by the nested BrandPanel and ProgressMeter,
    /// which read the static fields directly.
    /// </summary>
    private static readonly Color Night = Color.FromArgb(10, 16, 27);
    private static readonly Color PanelColor = Color.FromArgb(19, 28, 42);
    private static readonly Color Field = Color.FromArgb(31, 43, 59);
    private static readonly Color White = Color.FromArgb(244, 247, 251);
    private static readonly Color Muted = Color.FromArgb(174, 190, 207);
    private static readonly Color Orange = Color.FromArgb(242, 150, 64);
    /// <summary>
    /// Set at the start of InstallClicked and cleared in its finally block. While it is non-null, a
    /// second click on Install does nothing, and both Close and closing the window request
    /// cancellation instead.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// Holds the executable path from the last successful install. It stays null until then, so
    /// Play does nothing before that.
    /// </summary>
    private string? installedGame;

    private readonly Panel shell = new();
    private readonly BrandPanel brand = new();
    private readonly Panel content = new();
    private readonly PictureBox logo = new();
    private readonly Label brandEyebrow = new();
    private readonly Label brandHeading = new();
    private readonly Label brandCopy = new();
    private readonly Label brandFooter = new();
    private readonly Label eyebrow = new();
    private readonly Label heading = new();
    private readonly Label subtitle = new();
    private readonly Label isoLabel = new();
    private readonly Label destinationLabel = new();
    private readonly Label languageLabel = new();
    private readonly ComboBox language = new();
    private readonly TextBox iso = new();
    private readonly TextBox destination = new();
    private readonly Button browseIso = new();
    private readonly Button browseDestination = new();
    private readonly Button install = new();
    private readonly Button cancel = new();
    private readonly Button play = new();
    private readonly CheckBox shortcut = new();
    private readonly CheckBox dlss5 = new();
    private readonly ProgressMeter meter = new();
    private readonly Label status = new();
    private readonly Panel divider = new();

    /// <summary>
    /// The showcase flag only changes the default destination path. ApplyLanguage and LayoutUi run
    /// last because they need every control to exist.
    /// </summary>
    internal InstallForm(bool showcase = false)
    {
        AutoScaleMode = AutoScaleMode.None;
        Text = "Instalar Ratchet & Clank Recomp";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Night;
        ForeColor = White;
        // The design size is 1120x700 at 96 DPI. LayoutUi never lets the shell grow past this, so
        // extra window space becomes margin.
        ClientSize = new(U(1120), U(700));
        MinimumSize = new(U(870), U(690));
        Font = new("Segoe UI", 10f);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);

        shell.BackColor = PanelColor;
        Controls.Add(shell);
        shell.Controls.Add(brand);
        shell.Controls.Add(content);
        content.BackColor = PanelColor;
        // The logo comes from an embedded resource, and the constructor throws if it is missing.
        // It is copied into a new Bitmap so the image outlives the stream, which is disposed when
        // these using blocks end.
        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallerLogo.png")
            ?? throw new InvalidOperationException("Falta el logo del instalador."))
        using (var image = Image.FromStream(source)) logo.Image = new Bitmap(image);
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.BackColor = Color.Transparent;
        brand.Controls.Add(logo);
        // These texts are only defaults, because ApplyLanguage overwrites each label set up here.
        ConfigureLabel(brandEyebrow, "RATCHET & CLANK  /  PC", 9f, Orange, true);
        ConfigureLabel(brandHeading, "TU AVENTURA\nEMPIEZA AQUÍ", 19f, White, true);
        ConfigureLabel(brandCopy, "Elige tu ISO original. Nosotros preparamos el resto.", 11f, Color.FromArgb(224, 230, 238));
        ConfigureLabel(brandFooter, "BASADO EN ReRAC  ·  USO PERSONAL", 8f, Color.FromArgb(220, 227, 237));
        foreach (var label in new[] { brandEyebrow, brandHeading, brandCopy, brandFooter }) brand.Controls.Add(label);
        ConfigureLabel(eyebrow, "INSTALACIÓN EN 2 PASOS", 9f, Orange, true);
        ConfigureLabel(heading, "Prepara tu aventura", 25f, White, true);
        ConfigureLabel(subtitle, "Selecciona el disco del juego y dónde quieres instalarlo.", 10f, Muted);
        ConfigureLabel(isoLabel, "01   ISO DEL JUEGO", 10f, White, true);
        ConfigureLabel(destinationLabel, "02   CARPETA DE DESTINO", 10f, White, true);
        ConfigureLabel(languageLabel, "IDIOMA", 9f, Muted, true);
        ConfigureLabel(status, "Selecciona una ISO y una carpeta nueva o vacía.", 10f, Muted);
        foreach (var label in new[] { eyebrow, heading, subtitle, isoLabel, destinationLabel, languageLabel, status })
            content.Controls.Add(label);
        language.DropDownStyle = ComboBoxStyle.DropDownList;
        language.FlatStyle = FlatStyle.Flat;
        language.BackColor = Field;
        language.ForeColor = White;
        language.Font = new("Segoe UI", 10f);
        // Changing the selection runs ApplyLanguage again, which also resets the status line to
        // its starting prompt.
        language.Items.AddRange(GameLanguage.All);
        language.SelectedItem = GameLanguage.SystemDefault();
        language.SelectedIndexChanged += (_, _) => ApplyLanguage();
        content.Controls.Add(language);
        divider.BackColor = Color.FromArgb(55, 70, 88);
        content.Controls.Add(divider);
        ConfigureField(iso, "Ruta a tu archivo .iso");
        ConfigureField(destination, "Carpeta nueva o vacía");
        destination.Text = showcase ? @"C:\Juegos\Ratchet & Clank PC" : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Ratchet & Clank PC");
        content.Controls.Add(iso);
        content.Controls.Add(destination);
        ConfigureButton(browseIso, "Elegir ISO", false);
        ConfigureButton(browseDestination, "Elegir carpeta", false);
        browseIso.Click += BrowseIso;
        browseDestination.Click += BrowseDestination;
        content.Controls.Add(browseIso);
        content.Controls.Add(browseDestination);
        shortcut.Text = "Crear acceso directo en el escritorio";
        shortcut.Checked = true;
        shortcut.ForeColor = White;
        shortcut.BackColor = PanelColor;
        shortcut.FlatStyle = FlatStyle.Flat;
        shortcut.Font = new("Segoe UI", 10f);
        content.Controls.Add(shortcut);
        dlss5.Text = "Instalar DLSS 5 (RTX · requiere Internet)";
        // The DLSS option is checked and usable only when Dlss5Setup.IsBundled is true. The
        // finally block of InstallClicked keeps that rule when it re-enables controls.
        dlss5.Checked = Dlss5Setup.IsBundled;
        dlss5.Enabled = Dlss5Setup.IsBundled;
        dlss5.ForeColor = White;
        dlss5.BackColor = PanelColor;
        dlss5.FlatStyle = FlatStyle.Flat;
        dlss5.Font = new("Segoe UI", 10f);
        content.Controls.Add(dlss5);
        content.Controls.Add(meter);
        ConfigureButton(install, "Instalar juego", true);
        ConfigureButton(cancel, "Cerrar", false);
        ConfigureButton(play, "Jugar", false);
        install.Click += InstallClicked;
        // The same button closes the window when idle and cancels the install while one runs. Its
        // caption switches between Close and Cancel in InstallClicked.
        cancel.Click += (_, _) => { if (running is null) Close(); else running.Cancel(); };
        play.Enabled = false;
        play.Click += (_, _) =>
        {
            // Starting through the shell with the game folder as working directory lets the game
            // find files next to itself.
            if (installedGame is not null) Process.Start(new ProcessStartInfo(installedGame)
            {
                WorkingDirectory = Path.GetDirectoryName(installedGame), UseShellExecute = true
            });
        };
        content.Controls.Add(install);
        content.Controls.Add(cancel);
        content.Controls.Add(play);
        AllowDrop = true;
        // A drop is accepted only for exactly one file ending in .iso, compared without case.
        // Otherwise Effect stays None, the drop is refused, and DragDrop does not fire for it.
        DragEnter += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length == 1 &&
                files[0].EndsWith(".iso", StringComparison.OrdinalIgnoreCase)) e.Effect = DragDropEffects.Copy;
        };
        DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length == 1) iso.Text = files[0];
        };
        // Closing during an install only signals cancellation and keeps the form open. The user
        // can close it once the finally block of InstallClicked clears running.
        FormClosing += (_, e) =>
        {
            if (running is null) return;
            running.Cancel();
            e.Cancel = true;
        };
        // Positions are absolute, so every resize must lay the controls out again.
        Resize += (_, _) => LayoutUi();
        ApplyLanguage();
        LayoutUi();
    }

    /// <summary>
    /// Converts a length designed at 96 DPI into pixels for the screen's DPI. For example, at
    /// 144 DPI U(26) is 26 * 1.5 = 39. Layout code must wrap every fixed size in U so the form
    /// scales on high-DPI monitors, because AutoScaleMode is None.
    /// </summary>
    private int U(int value) => (int)Math.Round(value * ScreenDpi / 96d);

    // Control.DeviceDpi is missing under Mono; the screen's Graphics gives the same figure.
    private static readonly float ScreenDpi = ReadScreenDpi();
    private static float ReadScreenDpi() { using var screen = Graphics.FromHwnd(IntPtr.Zero); return screen.DpiX; }

    /// <summary>
    /// The window handle exists only after the base call. On Windows 10 build 17763 or later,
    /// window attribute 20 is set to 1 on it.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            var enabled = 1;
            DwmSetWindowAttribute(Handle, 20, ref enabled, sizeof(int));
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// AutoSize is off so the bounds from LayoutUi decide the size, and text wraps inside them.
    /// </summary>
    private static void ConfigureLabel(Label label, string value, float points, Color color, bool bold = false)
    {
        label.Text = value;
        label.Font = new("Segoe UI", points, bold ? FontStyle.Bold : FontStyle.Regular);
        label.ForeColor = color;
        label.BackColor = Color.Transparent;
        label.AutoSize = false;
    }

    private static void ConfigureField(TextBox field, string placeholder)
    {
        field.BackColor = Field;
        field.ForeColor = White;
        field.BorderStyle = BorderStyle.FixedSingle;
        field.Font = new("Segoe UI", 11f);
    }

    /// <summary>
    /// The primary button is orange with dark text. Every other button uses the field colour with
    /// white text.
    /// </summary>
    private static void ConfigureButton(Button button, string value, bool primary)
    {
        button.Text = value;
        button.Font = new("Segoe UI Semibold", 10f, FontStyle.Bold);
        button.BackColor = primary ? Orange : Field;
        button.ForeColor = primary ? Night : White;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;
    }


    /// <summary>
    /// Falls back to the system default language when nothing is selected. The cast expects every
    /// item to be a GameLanguage, as filled from GameLanguage.All.
    /// </summary>
    private GameLanguage SelectedLanguage => (GameLanguage)(language.SelectedItem ?? GameLanguage.SystemDefault());
    /// <summary>
    /// Chooses one of the five strings by language code, and any other code falls back to Spanish.
    /// For example, code "it" returns the fifth argument, and "es" or an unknown code returns the
    /// first.
    /// </summary>
    private string T(string es, string en, string fr, string de, string it) => SelectedLanguage.Code switch
    {
        "en" => en,
        "fr" => fr,
        "de" => de,
        "it" => it,
        _ => es
    };

    /// <summary>
    /// Every translated string lives here as a call to T, so a new control caption must be added
    /// both in this method and in the constructor defaults.
    /// </summary>
    private void ApplyLanguage()
    {
        Text = T("Instalar Ratchet & Clank", "Install Ratchet & Clank", "Installer Ratchet & Clank", "Ratchet & Clank installieren", "Installa Ratchet & Clank");
        brandHeading.Text = T("TU AVENTURA\nEMPIEZA AQUÍ", "YOUR ADVENTURE\nSTARTS HERE", "L'AVENTURE\nCOMMENCE ICI", "DEIN ABENTEUER\nBEGINNT HIER", "LA TUA AVVENTURA\nINIZIA QUI");
        brandCopy.Text = T("Elige tu ISO original. Nosotros preparamos el resto.", "Choose your original ISO. We'll prepare the rest.", "Choisis ton ISO d'origine. Nous préparons le reste.", "Wähle deine Original-ISO. Wir erledigen den Rest.", "Scegli la tua ISO originale. Al resto pensiamo noi.");
        brandFooter.Text = T("BASADO EN ReRAC  ·  USO PERSONAL", "BASED ON ReRAC  ·  PERSONAL USE", "BASÉ SUR ReRAC  ·  USAGE PERSONNEL", "BASIERT AUF ReRAC  ·  PRIVATGEBRAUCH", "BASATO SU ReRAC  ·  USO PERSONALE");
        eyebrow.Text = T("INSTALACIÓN EN 2 PASOS", "INSTALL IN 2 STEPS", "INSTALLATION EN 2 ÉTAPES", "INSTALLATION IN 2 SCHRITTEN", "INSTALLAZIONE IN 2 PASSAGGI");
        heading.Text = T("Prepara tu aventura", "Prepare your adventure", "Prépare ton aventure", "Bereite dein Abenteuer vor", "Prepara la tua avventura");
        subtitle.Text = T("Selecciona el disco del juego y dónde quieres instalarlo.", "Select the game disc and where to install it.", "Sélectionne le disque du jeu et le dossier d'installation.", "Wähle die Spiel-ISO und den Installationsordner.", "Seleziona il disco del gioco e la cartella di installazione.");
        languageLabel.Text = T("IDIOMA", "LANGUAGE", "LANGUE", "SPRACHE", "LINGUA");
        isoLabel.Text = T("01   ISO DEL JUEGO", "01   GAME ISO", "01   ISO DU JEU", "01   SPIEL-ISO", "01   ISO DEL GIOCO");
        destinationLabel.Text = T("02   CARPETA DE DESTINO", "02   DESTINATION FOLDER", "02   DOSSIER DE DESTINATION", "02   ZIELORDNER", "02   CARTELLA DI DESTINAZIONE");
        browseIso.Text = T("Elegir ISO", "Choose ISO", "Choisir ISO", "ISO wählen", "Scegli ISO");
        browseDestination.Text = T("Elegir carpeta", "Choose folder", "Choisir dossier", "Ordner wählen", "Scegli cartella");
        shortcut.Text = T("Crear acceso directo en el escritorio", "Create desktop shortcut", "Créer un raccourci sur le bureau", "Desktopverknüpfung erstellen", "Crea collegamento sul desktop");
        dlss5.Text = T("Instalar DLSS 5 (RTX · requiere Internet)", "Install DLSS 5 (RTX · Internet required)", "Installer DLSS 5 (RTX · Internet requis)", "DLSS 5 installieren (RTX · Internet nötig)", "Installa DLSS 5 (RTX · Internet richiesto)");
        install.Text = T("Instalar juego", "Install game", "Installer le jeu", "Spiel installieren", "Installa gioco");
        cancel.Text = T("Cerrar", "Close", "Fermer", "Schließen", "Chiudi");
        play.Text = T("Jugar", "Play", "Jouer", "Spielen", "Gioca");
        status.Text = T("Selecciona una ISO y una carpeta nueva o vacía.", "Select an ISO and a new or empty folder.", "Sélectionne une ISO et un dossier nouveau ou vide.", "Wähle eine ISO und einen neuen oder leeren Ordner.", "Seleziona una ISO e una cartella nuova o vuota.");
    }

    /// <summary>
    /// Sizes run from a fixed design grid through U. For example, at 96 DPI with a 1120x700 client
    /// area: margin is 26, the shell is 1068x648 at (26,26), the brand column is 363 wide, content
    /// is 705 wide, text width is 625, and each path field is 487.
    /// </summary>
    private void LayoutUi()
    {
        var margin = U(26);
        // The shell keeps a margin on each side and never exceeds the design size. Math.Max stops
        // a tiny window from producing negative sizes.
        var windowWidth = Math.Min(U(1120), Math.Max(0, ClientSize.Width - margin * 2));
        var windowHeight = Math.Min(U(700), Math.Max(0, ClientSize.Height - margin * 2));
        shell.SetBounds((ClientSize.Width - windowWidth) / 2, (ClientSize.Height - windowHeight) / 2,
            windowWidth, windowHeight);

        // The brand column takes 34% of the shell, kept between U(250) and U(380). For example,
        // 1068 * .34 = 363.12 gives 363.
        var leftWidth = Math.Clamp((int)(windowWidth * .34), U(250), U(380));
        brand.SetBounds(0, 0, leftWidth, windowHeight);
        content.SetBounds(leftWidth, 0, windowWidth - leftWidth, windowHeight);

        var sideX = U(28);
        brandEyebrow.SetBounds(sideX, U(28), leftWidth - sideX * 2, U(30));
        logo.SetBounds(U(17), U(103), leftWidth - U(34), U(224));
        brandHeading.SetBounds(sideX, U(350), leftWidth - sideX * 2, U(75));
        brandCopy.SetBounds(sideX, U(437), leftWidth - sideX * 2, U(76));
        brandFooter.SetBounds(sideX, windowHeight - U(40), leftWidth - sideX * 2, U(23));
        var x = U(40);
        var width = content.Width - x * 2;
        eyebrow.SetBounds(x, U(40), width, U(24));
        heading.SetBounds(x, U(69), width, U(50));
        subtitle.SetBounds(x, U(123), width, U(44));
        languageLabel.SetBounds(x, U(184), U(105), U(27));
        language.SetBounds(content.Width - x - U(190), U(178), U(190), U(34));
        divider.SetBounds(x, U(220), width, U(1));
        isoLabel.SetBounds(x, U(236), width, U(29));
        destinationLabel.SetBounds(x, U(333), width, U(29));
        var button = U(126);
        var gap = U(12);
        // Each path field takes what is left after its browse button and gap, with a floor of
        // U(150).
        var field = Math.Max(U(150), width - button - gap);
        iso.SetBounds(x, U(269), field, U(40));
        browseIso.SetBounds(x + field + gap, U(267), button, U(44));
        destination.SetBounds(x, U(367), field, U(40));
        browseDestination.SetBounds(x + field + gap, U(365), button, U(44));
        // The lower rows are measured up from the content bottom so they follow the window height.
        // For example, with a height of 648: bottomArea is 532, the meter is at 484, shortcut at
        // 402, DLSS at 437, status at 501, and buttons at 577.
        var bottomArea = content.Height - U(116);
        var resultY = bottomArea - U(48);
        shortcut.SetBounds(x, resultY - U(82), width, U(32));
        dlss5.SetBounds(x, resultY - U(47), width, U(32));
        meter.SetBounds(x, resultY, width, U(8));
        status.SetBounds(x, bottomArea - U(31), width, U(39));
        var buttonY = content.Height - U(71);
        install.SetBounds(x, buttonY, U(150), U(45));
        cancel.SetBounds(x + U(162), buttonY, U(108), U(45));
        play.SetBounds(content.Width - x - U(108), buttonY, U(108), U(45));
    }

    /// <summary>
    /// A zero-sized client area, such as a minimized window, is skipped because LinearGradientBrush
    /// rejects an empty rectangle.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        using var background = new LinearGradientBrush(ClientRectangle,
            Color.FromArgb(8, 15, 27), Color.FromArgb(19, 35, 51), 25f);
        e.Graphics.FillRectangle(background, ClientRectangle);
        using var glow = new SolidBrush(Color.FromArgb(22, Orange));
        // This draws a faint orange ellipse with alpha 22, centred across the width and lifted
        // mostly above the top edge, so only its lower half glows.
        e.Graphics.FillEllipse(glow, ClientSize.Width / 2 - U(600), -U(340), U(1200), U(700));
    }

    private void BrowseIso(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Title = T("Selecciona tu ISO de Ratchet & Clank (USA)", "Select your Ratchet & Clank (USA) ISO", "Sélectionne ton ISO de Ratchet & Clank (USA)", "Wähle deine Ratchet & Clank (USA) ISO", "Seleziona la tua ISO di Ratchet & Clank (USA)"),
            Filter = "Imagen de disco (*.iso)|*.iso",
            CheckFileExists = true
        };
        // The chosen path goes straight into the text box, and InstallerCore receives that text as
        // typed or dropped.
        if (dialog.ShowDialog(this) == DialogResult.OK) iso.Text = dialog.FileName;
    }

    private void BrowseDestination(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = T("Selecciona una carpeta nueva o vacía para el juego", "Choose a new or empty game folder", "Choisis un dossier nouveau ou vide pour le jeu", "Wähle einen neuen oder leeren Spielordner", "Scegli una cartella nuova o vuota per il gioco"),
            ShowNewFolderButton = true,
        };
        // The dialog opens at the current destination only if that folder already exists.
        // Otherwise it uses its own default.
        if (Directory.Exists(destination.Text)) dialog.SelectedPath = destination.Text;
        if (dialog.ShowDialog(this) == DialogResult.OK)
            destination.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// This is an async void event handler, so every exception from InstallAsync must be caught
    /// here or it would reach the UI thread.
    /// </summary>
    private async void InstallClicked(object? sender, EventArgs e)
    {
        if (running is not null) return;
        running = new CancellationTokenSource();
        // Inputs are locked so the path, options and language cannot change while the install uses
        // them.
        install.Enabled = language.Enabled = false;
        iso.Enabled = destination.Enabled = browseIso.Enabled =
            browseDestination.Enabled = shortcut.Enabled = dlss5.Enabled = false;
        cancel.Text = T("Cancelar", "Cancel", "Annuler", "Abbrechen", "Annulla");
        // Progress is created on the UI thread, so its callback runs there and can set controls
        // directly.
        var progress = new Progress<InstallProgress>(p =>
        {
            meter.Percent = p.Percent;
            status.Text = p.Message;
        });
        try
        {
            var result = await InstallerCore.InstallAsync(
                iso.Text, destination.Text, shortcut.Checked, dlss5.Checked, SelectedLanguage, progress, running.Token);
            installedGame = result.Game;
            play.Enabled = true;
            // A DLSS warning from the result replaces the success text and changes the icon to
            // Warning, but the game still counts as installed.
            MessageBox.Show(this, result.Dlss5Warning ?? T(
                "El juego est\u00e1 instalado y listo para abrir.",
                "The game is installed and ready to launch.",
                "Le jeu est install\u00e9 et pr\u00eat \u00e0 d\u00e9marrer.",
                "Das Spiel ist installiert und startbereit.",
                "Il gioco \u00e8 installato e pronto per l'avvio."),
                T("Instalaci\u00f3n terminada", "Installation complete", "Installation termin\u00e9e", "Installation abgeschlossen", "Installazione completata"),
                MessageBoxButtons.OK, result.Dlss5Warning is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            // Cancellation through running.Token ends here with only a status message and no
            // dialog.
            status.Text = T("Instalaci\u00f3n cancelada.", "Installation cancelled.", "Installation annul\u00e9e.", "Installation abgebrochen.", "Installazione annullata.");
        }
        catch (Exception ex)
        {
            // Any other failure shows its message in an error box, and installedGame and Play keep
            // their earlier state.
            status.Text = T("No se pudo completar la instalaci\u00f3n.", "Installation could not be completed.", "L'installation n'a pas pu \u00eatre termin\u00e9e.", "Die Installation konnte nicht abgeschlossen werden.", "Impossibile completare l'installazione.");
            MessageBox.Show(this, ex.Message, T("Error de instalaci\u00f3n", "Installation error", "Erreur d'installation", "Installationsfehler", "Errore di installazione"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The finally block restores the idle state on success, cancellation or error.
            // Clearing running re-enables Install and turns Close back into a real close.
            running.Dispose();
            running = null;
            install.Enabled = language.Enabled = true;
            iso.Enabled = destination.Enabled = browseIso.Enabled =
                browseDestination.Enabled = shortcut.Enabled = true;
            // DLSS is re-enabled only when bundled, matching the rule in the constructor.
            dlss5.Enabled = Dlss5Setup.IsBundled;
            cancel.Text = T("Cerrar", "Close", "Fermer", "Schließen", "Chiudi");
        }
    }

    /// <summary>
    /// Paints the left column's reddish-to-blue gradient, the orange top strip and a thin right
    /// border.
    /// </summary>
    private sealed class BrandPanel : Panel
    {
        internal BrandPanel() => DoubleBuffered = true;
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            using var gradient = new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(75, 44, 37), Color.FromArgb(29, 43, 58), 65f);
            e.Graphics.FillRectangle(gradient, ClientRectangle);
            using var strip = new SolidBrush(Orange);
            // The top strip is DPI/24 pixels high but at least 3. For example, at 96 DPI it
            // is 4 pixels, and at 144 DPI it is 6.
            e.Graphics.FillRectangle(strip, 0, 0, Width, Math.Max(3, (int)e.Graphics.DpiX / 24));
            using var border = new Pen(Color.FromArgb(100, 131, 136, 143));
            // The line is drawn at Width - 1 so it falls inside the panel's last pixel column.
            e.Graphics.DrawLine(border, Width - 1, 0, Width - 1, Height);
        }
    }

    /// <summary>
    /// Draws a flat bar on the field colour, filled in orange from the left by the percentage.
    /// </summary>
    private sealed class ProgressMeter : Control
    {
        private int percent;
        /// <summary>
        /// Values are clamped to 0 through 100, and each set repaints the bar. For example, setting
        /// 150 stores 100, and setting -5 stores 0.
        /// </summary>
        internal int Percent { get => percent; set { percent = Math.Clamp(value, 0, 100); Invalidate(); } }
        internal ProgressMeter() => DoubleBuffered = true;
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Field);
            if (percent <= 0) return;
            using var brush = new SolidBrush(Orange);
            // Multiplying before dividing keeps integer precision. For example, a width of 625 at
            // 40% fills 625 * 40 / 100 = 250 pixels.
            e.Graphics.FillRectangle(brush, 0, 0, Width * percent / 100, Height);
        }
    }
}

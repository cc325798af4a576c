using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RatchetClankInstaller;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Modo silencioso: sin ventana, para actualizaciones automáticas.
        // Códigos de salida: 0 ok, 1 error, 2 ok con aviso.
        if (args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase)))
        {
            string? log = GetArg("--log", args);
            try
            {
                // Missing --iso or --out becomes an empty string, so the install core decides how
                // to fail, and its exception ends up as exit code 1.
                var res = InstallerCore.InstallAsync(
                    GetArg("--iso", args) ?? "", GetArg("--out", args) ?? "",
                    desktopShortcut: !args.Any(a => a.Equals("--no-shortcut", StringComparison.OrdinalIgnoreCase)),
                    installDlss5: args.Any(a => a.Equals("--dlss5", StringComparison.OrdinalIgnoreCase)),
                    language: GameLanguage.FromCode(GetArg("--lang", args) ?? GameLanguage.SystemDefault().Code),
                    progress: null, token: CancellationToken.None).GetAwaiter().GetResult();
                if (log is not null) File.WriteAllText(log, "OK: " + res.Game + (res.Dlss5Warning is null ? "" : "\n" + res.Dlss5Warning));
                // The upscaling warning does not fail the install; it only turns the exit code
                // into 2.
                return res.Dlss5Warning is null ? 0 : 2;
            }
            catch (Exception ex)
            {
                if (log is not null) File.WriteAllText(log, ex.ToString());
                return 1;
            }
        }

        ApplicationConfiguration.Initialize();
        // Modos internos: generan capturas fuera de pantalla (sin robar foco).
        if (args.Length == 2 || args.Length == 4)
        {
            if (args[0] == "--preview")
            {
                // La ventana existe pero a -20000,-20000 para que el control mida con su
                // tamaño real sin aparecer en pantalla.
                using var f = new InstallForm(true)
                {
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(-20000, -20000),
                };

                // A non-numeric size throws here, with no exit code of its own.
                if (args.Length == 4)
                    f.ClientSize = new Size(int.Parse(args[2]), int.Parse(args[3]));

                f.Show();
                // Without pumping messages once, layout has not run and the captured image may be
                // incomplete.
                Application.DoEvents(); // deja medir el control y generar el layout
                using var bmp = new Bitmap(f.Width, f.Height);
                // Under Mono DrawToBitmap paints a control without its children, so each child is
                // drawn on top at its place in the window.
                void Draw(Control control, Point at)
                {
                    control.DrawToBitmap(bmp, new Rectangle(at, control.Size));
                    foreach (Control child in control.Controls) Draw(child, at + (Size)child.Location);
                }
                Draw(f, Point.Empty);
                bmp.Save(args[1]);
                return 0;
            }
        }

        Application.Run(new InstallForm(false));
        return 0;
    }

    private static string? GetArg(string flag, string[] args)
    {
        // Only the first occurrence of a flag counts; a flag given last, with no value after it,
        // yields null.
        int i = Array.FindIndex(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}

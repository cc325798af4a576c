/*
 * Runs the built installer as a separate process under Mono and checks what lands on disk. It
 * covers a silent install from a genisoimage-made image, a file the data tool rejects, and the
 * --preview picture of the window.
 */
using System.Drawing;
using Xunit;

namespace RatchetClankInstaller.Tests;

public class ProgramTests : TestFiles
{
    [Fact]
    public void SilentInstallLaysOutTheGameAndSavesTheLanguage()
    {
        string destination = Path.Combine(Root, "game"), log = Path.Combine(Root, "install.log");
        // With --no-shortcut and --log, the whole result is read from the exit code, the log file
        // and the files left behind.
        Assert.Equal(0, RunInstaller("--silent", "--iso", MakeIso(), "--out", destination, "--lang", "de", "--no-shortcut", "--log", log));

        // On success the log holds only "OK: " and the game path, with nothing after it.
        Assert.Equal("OK: " + Path.Combine(destination, InstallerCore.GameName), File.ReadAllText(log));
        // README.TXT and SUB/DATA.BIN are the files MakeIso puts on the image. toc.bin and
        // extract-info.json are written by the data tool during extract.
        foreach (string file in new[] { "Extraer datos.exe", "Data/README.TXT", "Data/SUB/DATA.BIN", "Data/extract-info.json", "Data/toc.bin" })
            Assert.True(File.Exists(Path.Combine(destination, file)), file);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(destination, "assets", "shaders")));
        // 5000 is the length MakeIso writes for DATA.BIN, so the file came through whole.
        Assert.Equal(5000, new FileInfo(Path.Combine(destination, "Data", "SUB", "DATA.BIN")).Length);
        // No settings file existed, so "de" is appended as slot 3 with the platform line end.
        Assert.Equal("language = 3" + Environment.NewLine, File.ReadAllText(Settings));
    }

    [Fact]
    public void AFileThatIsNoIsoImageExitsOneWithTheToolsMessageAndMovesNothing()
    {
        string fake = Path.Combine(Root, "fake.iso"), destination = Path.Combine(Root, "game"), log = Path.Combine(Root, "install.log");
        // 40000 zero bytes are more than the stub tool's 17 sectors (17 × 2048 = 34816), so the
        // tool gets past the length check. It then fails because sector 16 does not start with a
        // type byte of 1.
        File.WriteAllBytes(fake, new byte[40000]);
        Assert.Equal(1, RunInstaller("--silent", "--iso", fake, "--out", destination, "--log", log));

        // The tool's own error message must reach the installer's log.
        Assert.Contains("El archivo no es una imagen ISO 9660.", File.ReadAllText(log));
        Assert.Empty(Directory.GetFileSystemEntries(destination));
        // A failed install must not write the language setting.
        Assert.False(File.Exists(Settings));
    }

    [Fact]
    public void PreviewWritesAPictureOfTheWindowAtTheGivenSize()
    {
        string picture = Path.Combine(Root, "preview.png");
        Assert.Equal(0, RunInstaller("--preview", picture, "900", "700"));

        using var image = Image.FromFile(picture);
        // The test allows the picture to be up to 50 pixels larger than the size asked for on each
        // side.
        Assert.InRange(image.Width, 900, 950);
        Assert.InRange(image.Height, 700, 750);
    }
}

using System.Drawing;
using Xunit;

namespace RatchetClankInstaller.Tests;

public class ProgramTests : TestFiles
{
    [Fact]
    public void PreviewWritesAPictureOfTheWindowAtTheGivenSize()
    {
        string picture = Path.Combine(Root, "preview.png");
        Assert.Equal(0, RunInstaller("--preview", picture, "900", "700"));

        using var image = Image.FromFile(picture);
        Assert.InRange(image.Width, 900, 950);
        Assert.InRange(image.Height, 700, 750);
    }
}

using Xunit;

namespace RatchetClankInstaller.Tests;

public class InstallerCoreTests : TestFiles
{
    private Task<InstallResult> Install(string iso, string destination, IProgress<InstallProgress>? progress = null, CancellationToken token = default) =>
        InstallerCore.InstallAsync(iso, destination, false, false, GameLanguage.FromCode("en"), progress, token);

    [Fact]
    public async Task RefusesBadInputBeforeTouchingAnything()
    {
        string iso = MakeIso();
        string notIso = Path.Combine(Root, "game.img");
        File.Copy(iso, notIso);
        string full = Path.Combine(Root, "full");
        Directory.CreateDirectory(full);
        File.WriteAllText(Path.Combine(full, "mine.txt"), "user file");
        string fresh = Path.Combine(Root, "fresh");

        await Assert.ThrowsAsync<InvalidOperationException>(() => Install("", fresh));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install(iso, " "));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install(notIso, fresh));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install(iso, full));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install(iso, Path.GetPathRoot(Root)!));
        Assert.False(Directory.Exists(fresh));
        Assert.Equal([Path.Combine(full, "mine.txt")], Directory.GetFileSystemEntries(full));
    }
}

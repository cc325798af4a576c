/*
 * Drives InstallerCore.InstallAsync in-process with English messages and both flags off. The tests
 * check three things: bad input is refused before any folder changes, a cancelled install leaves
 * the destination empty, and progress reports climb in order to a final 100.
 */
using Xunit;

namespace RatchetClankInstaller.Tests;

public class InstallerCoreTests : TestFiles
{
    /// <summary>
    /// Keeps every progress report in the order Report is called, so a test can check that order
    /// and the last entry.
    /// </summary>
    private sealed class Recorder : IProgress<InstallProgress>
    {
        internal readonly List<InstallProgress> Reports = [];
        public void Report(InstallProgress value) => Reports.Add(value);
    }

    private Task<InstallResult> Install(string iso, string destination, IProgress<InstallProgress>? progress = null, CancellationToken token = default) =>
        InstallerCore.InstallAsync(iso, destination, false, false, GameLanguage.FromCode("en"), progress, token);

    [Fact]
    public async Task RefusesBadInputBeforeTouchingAnything()
    {
        // notIso is a byte-for-byte copy of a valid image, so refusing it hangs on its path or
        // extension and not on its content.
        string iso = MakeIso();
        string notIso = Path.Combine(Root, "game.img");
        File.Copy(iso, notIso);
        string full = Path.Combine(Root, "full");
        Directory.CreateDirectory(full);
        File.WriteAllText(Path.Combine(full, "mine.txt"), "user file");
        string fresh = Path.Combine(Root, "fresh");

        // The cases in order are an empty image path, a blank destination, the .img copy, a folder
        // already holding a user file, and a drive root.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install("", fresh));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install(iso, " "));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install(notIso, fresh));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install(iso, full));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Install(iso, Path.GetPathRoot(Root)!));
        // None of the refusals may create the fresh folder or add anything beside mine.txt.
        Assert.False(Directory.Exists(fresh));
        Assert.Equal([Path.Combine(full, "mine.txt")], Directory.GetFileSystemEntries(full));
    }

    [Fact]
    public async Task ACancelledInstallLeavesTheDestinationEmpty()
    {
        string destination = Path.Combine(Root, "game");
        // The token is already cancelled when the install starts.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(MakeIso(), destination, token: new CancellationToken(true)));
        // GetFileSystemEntries throws on a missing folder, so this also needs the destination to
        // exist afterwards, only empty.
        Assert.Empty(Directory.GetFileSystemEntries(destination));
    }

    [Fact]
    public async Task ProgressRisesTo100InTheChosenLanguage()
    {
        var recorder = new Recorder();
        InstallResult result = await Install(MakeIso(), Path.Combine(Root, "game"), recorder);

        Assert.Null(result.Dlss5Warning);
        List<int> percents = recorder.Reports.Select(r => r.Percent).ToList();
        // The percents only have to stay in order, so equal neighbours pass, but any drop does
        // not.
        Assert.Equal(percents.OrderBy(p => p), percents);
        Assert.Contains(recorder.Reports, r => r.Message == "Extracting game data…");
        // The last report must be this exact English message at 100.
        Assert.Equal(new InstallProgress("Installation complete. You can now open Ratchet & Clank.exe.", 100), recorder.Reports.Last());
    }
}

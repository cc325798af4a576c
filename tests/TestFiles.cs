using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RatchetClankInstaller.Tests;

/// <summary>A scratch folder a test, with RC_SETTINGS_FILE pointed into it, and the tools the tests run.</summary>
public abstract class TestFiles : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "rc-tests-" + Guid.NewGuid().ToString("N"));
    protected string Settings => Path.Combine(Root, "settings.toml");

    protected TestFiles()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("RC_SETTINGS_FILE", Settings);
    }

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>Makes an ISO 9660 image with genisoimage from a folder holding two files.</summary>
    protected string MakeIso()
    {
        string source = Path.Combine(Root, "disc");
        Directory.CreateDirectory(Path.Combine(source, "SUB"));
        File.WriteAllText(Path.Combine(source, "README.TXT"), "hello");
        File.WriteAllBytes(Path.Combine(source, "SUB", "DATA.BIN"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
        string iso = Path.Combine(Root, "game.iso");
        Assert.Equal(0, Run("genisoimage", "-quiet", "-o", iso, source));
        return iso;
    }

    protected static int Run(string program, params string[] arguments)
    {
        string line = string.Join(" ", arguments.Select(a => "\"" + a + "\""));
        using var process = Process.Start(new ProcessStartInfo(program, line) { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Runs the built installer under Mono, as a user runs it (from the output folder: the runner
    /// loads a shadow copy of it without its dependencies).</summary>
    protected static int RunInstaller(params string[] arguments) =>
        Run("mono", [Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RatchetClankInstaller.exe"), .. arguments]);
}

using System.Diagnostics;
using Xunit;

namespace Retheme.Tests;

/// <summary>
/// The plug-in's test mode, which reads the game's own command line: each test starts the
/// host as a process of its own, in a game folder of its own.
/// </summary>
public abstract class HostProcessTest : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("retheme-process-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Runs the host with these arguments and typed lines until it quits; what it printed.</summary>
    protected string Host(string lines, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(GameHost.Program).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var host = Process.Start(start)!;
        var output = host.StandardOutput.ReadToEndAsync();
        host.StandardInput.Write(lines);
        host.StandardInput.Close();
        if (!host.WaitForExit(TimeSpan.FromMinutes(2))) host.Kill(true);
        Assert.True(host.HasExited && host.ExitCode == 0, "the host did not quit");
        return output.Result;
    }

    protected string Written(string file) => File.ReadAllText(Path.Combine(_dir, "BepInEx", file));

    [Fact]
    public void TheHarnessRunsAGroupAndReportsItsRowsPassed()
    {
        Assert.Contains("[test] finished; results at ", Host("", "-retheme-test", "-retheme-only=mastery"));
        var rows = Written("retheme-test-results.md").Split('\n').Where(r => r.StartsWith("| ") && !r.StartsWith("| Scenario") && !r.StartsWith("| ---")).ToArray();
        Assert.Equal(3, rows.Length);
        Assert.All(rows, r => Assert.EndsWith("| PASS |", r.TrimEnd()));
    }

    [Fact]
    public void ASetupStepPreparesTheCharacterAndItsArena()
    {
        var shown = Host("retheme_arena\n", "-retheme-test", "-retheme-setup=bers1");
        Assert.Contains("Setup ready (bers1, Black Forest): level 20, Adept", shown);
        Assert.Contains("[console] retheme_arena (Black Forest): 6 Greydwarf at 10 m, Troll at 18 m, Eikthyr at 45 m", shown);
    }
}

/// <summary>The probes, in a class of their own, so they run beside the other processes.</summary>
public sealed class HostProbeTests : HostProcessTest
{
    [Theory]
    [InlineData("-retheme-probe", "retheme-probe.txt", "ITEM StaffFireball | projectile staff_fireball_projectile")]
    [InlineData("-retheme-probe2", "retheme-probe2.txt", "ITEM StaffLightning | lightning ")]
    [InlineData("-retheme-probe3", "retheme-probe3.txt", " | sources ")]
    [InlineData("-retheme-probe-prefab -retheme-prefab=Boar", "retheme-prefab-Boar.txt", "Boar: Character=True")]
    [InlineData("-retheme-only=uiprobe", "retheme-ui.txt", "InventoryGui")]
    public void AProbeWritesItsFileAndQuits(string probe, string file, string written)
    {
        Assert.Contains("[test] finished; results at ", Host("", ["-retheme-test", .. probe.Split(' ')]));
        Assert.Contains(written, Written(file));
    }
}

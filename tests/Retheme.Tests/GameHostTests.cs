using Xunit;

namespace Retheme.Tests;

public class GameHostTests
{
    [Fact]
    public void HostLoadsThePluginAndRunsATypedConsoleCommand()
    {
        var cwd = Directory.GetCurrentDirectory();
        var dir = Directory.CreateTempSubdirectory("retheme-host-").FullName;
        Directory.SetCurrentDirectory(dir);
        try
        {
            var output = new StringWriter();
            GameHost.Program.Run(new StringReader("devcommands\nretheme_xp 300\n"), output, Array.Empty<string>());

            Assert.True(File.Exists("BepInEx/config/com.ralvilia.retheme.cfg"));
            Assert.Contains("[console] class +", output.ToString());
            Assert.True(File.Exists("characters/tosser.fch"));
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(dir, true);
        }
    }
}

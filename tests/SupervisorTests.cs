using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

public class SupervisorTests {
    [Fact]
    public void S1_AuthenticatesWithItsOwnIdentity() {
        using var session = new Session();
        var hello = session.Expect("hello ").Split(' ');
        Assert.Equal("[redacted]", hello[1]);
        // Its own pid: the daemon's child.
        var stat = File.ReadAllText("/proc/" + hello[2] + "/stat");
        Assert.Equal(session.Process.Id.ToString(), stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        var token = File.ReadAllText("/proc/" + hello[2] + "/environ").Split('\0')
            .Single(entry => entry.StartsWith("CYVATEC_CONTROL_TOKEN=")).Substring(22);
        var assembly = Path.ChangeExtension(Programs.Supervisor, ".dll");
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(assembly))), hello[5]);
        session.Send("exit 1\n");
        Assert.Equal(0, session.Exit());
        Assert.NotEmpty(token);
        Assert.DoesNotContain(token, session.Log);
        Assert.Contains("> hello [redacted]", session.Log);
        Assert.Contains("exit 0", session.Log);
    }

    [Fact]
    public void S1_WithoutATokenItIsNeverLaunched() {
        var log = Path.GetTempFileName();
        Assert.Equal(10, Programs.Run(Programs.Supervisor, "pipe", "job", log).Code);
        Assert.Contains("no control token", File.ReadAllText(log));
        File.Delete(log);
    }

    [Fact]
    public void S2_LaunchesTheProviderAsSent() {
        using var session = new Session();
        var folder = Directory.CreateTempSubdirectory().FullName;
        session.Launch("n1", "/bin/sh", "sh -c \"echo \\\"[$0]\\\" $A $B $$; pwd; exit 7\" \"two words\"",
            new[] { "A=1", "B=zwei" }, folder);
        var pid = session.Expect("ready n1 ").Split(' ')[2];
        Assert.Equal("provider-exit 7 -", session.Expect("provider-exit"));
        Assert.Contains("[two words] 1 zwei " + pid, session.Output);
        Assert.Contains(folder, session.Output);
        session.Send("exit 2\n");
        Assert.Equal(0, session.Exit());
        Directory.Delete(folder);
    }
}

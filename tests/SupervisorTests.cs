/*
 * Tests the built supervisor by having the daemon script start it through Session and speaking its
 * line protocol. Each command carries a nonce that the reply echoes, so a test sends commands and
 * waits for a reply prefix with Expect. Liveness and parentage of processes are read from Linux
 * /proc. The expected exit codes are 0 after an exit command, 10 when input ends, on abandon or
 * without a token, and 11 after a failed launch or a job collision.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class SupervisorTests {
    [Fact]
    public void S1_AuthenticatesWithItsOwnIdentity() {
        using var session = new Session();
        // The hello fields are 1, a fixed literal; 2, the supervisor's pid; and 5, the lowercase
        // hex SHA-256 of its dll.
        var hello = session.Expect("hello ").Split(' ');
        Assert.Equal("[redacted]", hello[1]);
        // Its own pid: the daemon's child.
        var stat = File.ReadAllText("/proc/" + hello[2] + "/stat");
        // A process name may hold spaces, so fields are taken after the last ')' plus two; for
        // "812 (name) S 800 …" that gives "S 800 …" and index 1 is the parent pid, 800.
        Assert.Equal(session.Process.Id.ToString(), stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        // Environment entries are NUL-separated, and 22 is the length of "CYVATEC_CONTROL_TOKEN=".
        var token = File.ReadAllText("/proc/" + hello[2] + "/environ").Split('\0')
            .Single(entry => entry.StartsWith("CYVATEC_CONTROL_TOKEN=")).Substring(22);
        var assembly = Path.ChangeExtension(Programs.Supervisor, ".dll");
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(assembly))), hello[5]);
        session.Send("exit 1\n");
        Assert.Equal(0, session.Exit());
        // The token must be set but must never be written to the log.
        Assert.NotEmpty(token);
        Assert.DoesNotContain(token, session.Log);
        Assert.Contains("> hello [redacted]", session.Log);
        Assert.Contains("exit 0", session.Log);
    }

    [Fact]
    public void S1_WithoutATokenItIsNeverLaunched() {
        var log = Path.GetTempFileName();
        // Run starts the supervisor directly rather than through the daemon, and it must exit 10
        // and log the missing token.
        Assert.Equal(10, Programs.Run(Programs.Supervisor, "pipe", "job", log).Code);
        Assert.Contains("no control token", File.ReadAllText(log));
        File.Delete(log);
    }

    [Fact]
    public void S2_LaunchesTheProviderAsSent() {
        using var session = new Session();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Here $0 is "two words" and $$ is the shell's own pid, so the output must match the pid
        // in the ready line; pwd proves the working folder, and exit 7 comes back as
        // "provider-exit 7 -".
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

    static bool Alive(string pid) {
        var stat = "/proc/" + pid + "/stat";
        // A zombie ('Z') counts as dead; a vanished /proc entry throws an IOException subclass and
        // also gives false.
        try { return File.ReadAllText(stat).Split(") ")[^1][0] != 'Z'; } catch (IOException) { return false; }
    }

    [Fact]
    public void S3_FailsALaunchThatCannotRun() {
        using (var session = new Session()) {
            session.Launch("n1", "/no/such/program", "program", new string[0], "");
            Assert.Equal("launch-failed n1 2", session.Expect("launch-failed"));
            Assert.Equal(11, session.Exit());
        }
        // The second session reuses the holder's job name while that job still runs a sleep.
        using var holder = new Session();
        holder.Launch("n1", "/bin/sleep", "sleep 30", new string[0], "");
        holder.Expect("ready n1");
        using var second = new Session(holder.Job);
        second.Launch("n2", "/bin/sleep", "sleep 30", new string[0], "");
        Assert.Equal("job-collision n2", second.Expect("job-collision"));
        Assert.Equal(11, second.Exit());
    }

    [Fact]
    public void S3_RefusesOrDropsALaunch() {
        using var session = new Session();
        // The non-numeric length drops the launch, yet the next line is still parsed as a command.
        session.Send("launch n1\nxyz\nprobe n2\n");
        Assert.Equal("refused probe n2 not-launched", session.Expect("refused"));
        Assert.Contains("malformed launch length: xyz", session.Log);
        session.Launch("n3", "/bin/sleep", "sleep 30", new string[0], "");
        session.Expect("ready n3");
        // A second launch after ready is refused, while a probe is still answered.
        session.Launch("n4", "/bin/sleep", "sleep 30", new[] { "A=1" }, "/");
        session.Send("probe n5\n");
        Assert.Equal("refused launch n4 already-created", session.Expect("refused"));
        Assert.Equal("live n5", session.Expect("live"));
    }

    [Fact]
    public void S4_S5_StopsReapsAndProbesTheTree() {
        using (var session = new Session()) {
            // The provider leaves a child behind and exits once the folder holds the file "go".
            var folder = Directory.CreateTempSubdirectory().FullName;
            // The shell leaves a background sleep in the job, so reaping before it ends gives
            // not-ready, and after the shell exits the job still probes live.
            session.Launch("n1", "/bin/sh", "sh -c \"/bin/sleep 30 & while [ ! -e go ]; do /bin/sleep 0.1; done\"",
                new string[0], folder);
            session.Expect("ready n1");
            session.Send("reap n2\n");
            Assert.Equal("not-ready n2", session.Expect("not-ready"));
            File.WriteAllText(Path.Combine(folder, "go"), "");
            Assert.Equal("provider-exit 0 -", session.Expect("provider-exit"));
            session.Send("probe n3\n");
            Assert.Equal("live n3", session.Expect("live"));
            session.Send("kill n4\n");
            Assert.Equal("sent kill n4", session.Expect("sent"));
            // The kill only starts termination, as on Windows, so the job is probed until it is empty.
            var probe = "";
            // Expect("") takes the next line whatever it is; at most 495 probes are sent.
            for (var n = 5; n < 500 && !probe.StartsWith("empty"); n++) {
                session.Send("probe n" + n + "\n");
                probe = session.Expect("");
            }
            Assert.StartsWith("empty", probe);
            // After a reap, a kill is refused with the reason reaped.
            session.Send("reap r1\nkill k1\n");
            Assert.Equal("reaped r1", session.Expect("reaped"));
            Assert.Equal("refused kill k1 reaped", session.Expect("refused"));
            Directory.Delete(folder, true);
        }
        using var running = new Session();
        running.Launch("n1", "/bin/sleep", "sleep 30", new string[0], "");
        running.Expect("ready n1");
        running.Send("term n2\nkill n3\n");
        Assert.Equal("accepted term n2", running.Expect("accepted"));
        Assert.Equal("sent kill n3", running.Expect("sent"));
        Assert.Equal("provider-exit 1 -", running.Expect("provider-exit"));
    }

    [Fact]
    public void S6_RefusesGoAndAbandons() {
        using (var session = new Session()) {
            // The term is refused, yet the following go and launch are refused as cancelled.
            session.Send("go n1\nterm n2\ngo n3\n");
            Assert.Equal("refused go n1 not-launched", session.Expect("refused"));
            Assert.Equal("refused term n2 not-launched", session.Expect("refused"));
            Assert.Equal("refused go n3 cancelled", session.Expect("refused"));
            session.Launch("n4", "/bin/sleep", "sleep 30", new string[0], "");
            Assert.Equal("refused launch n4 cancelled", session.Expect("refused"));
        }
        using var abandoned = new Session();
        abandoned.Send("abandon n1\n");
        Assert.Equal(10, abandoned.Exit());
    }

    [Fact]
    public void S7_ShutsDownTheTree() {
        // Both ways of shutting down, an exit command and closed input, must return 0 and leave
        // the provider gone within five seconds.
        foreach (var shutdown in new Func<Session, int>[] { s => { s.Send("exit n2\n"); return s.Exit(); }, s => s.End() }) {
            using var session = new Session();
            session.Launch("n1", "/bin/sleep", "sleep 30", new string[0], "");
            var pid = session.Expect("ready n1").Split(' ')[2];
            Assert.True(Alive(pid));
            Assert.Equal(0, shutdown(session));
            Assert.True(SpinWait.SpinUntil(() => !Alive(pid), 5000), "the provider still runs");
        }
        // With nothing launched, closing input gives 10 rather than 0.
        using var idle = new Session();
        idle.Expect("hello");
        Assert.Equal(10, idle.End());
    }

    [Fact]
    public void S8_LogsAndSkipsBadCommands() {
        using var session = new Session();
        // A three-word line is logged as malformed and an unknown verb as unknown, and the probe
        // after them is still answered.
        session.Send("bogus line here\nfrobnicate n1\nprobe n2\n");
        Assert.Equal("refused probe n2 not-launched", session.Expect("refused"));
        Assert.Equal(10, session.End());
        var log = session.Log;
        Assert.Contains("malformed command: bogus line here", log);
        Assert.Contains("unknown command: frobnicate", log);
        // Each log line starts with a UTC timestamp, and replies sent to the daemon are marked
        // with "> ".
        Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\dT[\d:.]+Z > refused probe n2 not-launched$", RegexOptions.Multiline), log);
        Assert.Matches(new Regex(@"Z exit 10$", RegexOptions.Multiline), log);
    }
}

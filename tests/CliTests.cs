/*
 * Tests the built command-line launcher. The first test builds a temporary install tree and passes
 * the launcher to Session in place of the node command, so the launcher gets the supervisor, job
 * and log arguments and must start the daemon from that tree. The app executable sits at the top,
 * the daemon script under resources/daemon/bin and the launcher's whole build folder under
 * resources/cli. The second test runs the launcher from its build folder, where that layout is
 * absent.
 */
using System.IO;
using Xunit;

public class CliTests {
    [Fact]
    public void C1_RunsTheDaemonThroughTheApp() {
        // An install tree: the app's stand-in, the daemon's beside the built launcher's folder.
        var install = Directory.CreateTempSubdirectory().FullName;
        var stubs = Path.Combine(Programs.Root, "stubs");
        Directory.CreateDirectory(Path.Combine(install, "resources", "daemon", "bin"));
        Directory.CreateDirectory(Path.Combine(install, "resources", "cli"));
        File.Copy(Path.Combine(stubs, "Cyvatec Bot.exe"), Path.Combine(install, "Cyvatec Bot.exe"));
        File.Copy(Programs.Daemon, Path.Combine(install, "resources", "daemon", "bin", "cyvatec.mjs"));
        // Every file of the build folder is copied, so whatever the launcher loads beside itself
        // comes along.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Programs.Cli)))
            File.Copy(file, Path.Combine(install, "resources", "cli", Path.GetFileName(file)));
        var cli = new[] { Path.Combine(install, "resources", "cli", "cyvatec") };
        // The quotes, the trailing backslash and the space in the log path check that both
        // arguments pass through the launcher unchanged, since the log must hold the job exactly.
        var job = "job \"quoted\" name\\";
        var log = Path.Combine(install, "log with space.log");
        using (var session = new Session(cli, job, log)) {
            session.Expect("hello");
            session.Send("exit n1\n");
            Assert.Equal(0, session.Exit());
            Assert.Contains("authenticated; job " + job + "\n", session.Log);
        }
        // The same job and log are used again; the first session's Dispose has already deleted the
        // log, and closing input with no command is expected to give 10.
        using (var session = new Session(cli, job, log)) {
            Assert.Equal(10, session.End());
        }
        // The tree is removed only when every assertion above has passed.
        Directory.Delete(install, true);
    }

    [Fact]
    public void C2_RefusesAnIncompleteInstall() {
        // The build output has no app two folders above it and no daemon beside it.
        var (code, output, error) = Programs.Run(Programs.Cli, "status");
        Assert.Equal(1, code);
        Assert.Equal("", output);
        Assert.Equal("cyvatec: Cyvatec Bot installation is incomplete. Reinstall the desktop app.\n", error);
    }
}

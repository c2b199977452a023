using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The daemon stand-in driving the built supervisor, as the README starts it: commands are written
// to its input, and the lines of its output are read as they come.
sealed class Session : IDisposable {
    public readonly string Job;
    public readonly string LogPath;
    public readonly List<string> Output = new List<string>();
    public readonly Process Process;
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Session(string job = null) : this(new[] { "node", Programs.Daemon }, job, null) { }

    // launcher: the daemon's start before its arguments SUPERVISOR JOB LOG.
    public Session(string[] launcher, string job, string logPath) {
        Job = job ?? "test-" + Guid.NewGuid().ToString("N");
        LogPath = logPath ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
        var start = new ProcessStartInfo(launcher[0], launcher.Skip(1).Append(Programs.Supervisor).Append(Job).Append(LogPath)) {
            RedirectStandardInput = true, RedirectStandardOutput = true };
        Process = Process.Start(start);
        Process.OutputDataReceived += (sender, e) => { if (e.Data == null) lines.CompleteAdding(); else lines.Add(e.Data); };
        Process.BeginOutputReadLine();
    }

    public string Log => File.ReadAllText(LogPath);

    public void Send(string text) {
        Process.StandardInput.Write(text);
        Process.StandardInput.Flush();
    }

    static string Frame(string value) => Encoding.UTF8.GetByteCount(value) + "\n" + value;

    public void Launch(string nonce, string program, string commandLine, string[] environment, string folder) =>
        Send("launch " + nonce + "\n" + Frame(program) + "1\n" + Frame(commandLine) + environment.Length + "\n" +
            string.Concat(environment.Select(Frame)) + Frame(folder));

    // The next line that starts with prefix; the lines before it stay in Output.
    public string Expect(string prefix) {
        while (lines.TryTake(out var line, 20000)) {
            Output.Add(line);
            if (line.StartsWith(prefix)) return line;
        }
        throw new Xunit.Sdk.XunitException("no line " + prefix + " after: " + string.Join(" | ", Output));
    }

    public int End() {
        Process.StandardInput.Close();
        return Exit();
    }

    public int Exit() {
        Assert.True(Process.WaitForExit(20000), "the daemon did not exit");
        Process.WaitForExit();
        return Process.ExitCode;
    }

    public void Dispose() {
        if (!Process.HasExited) Process.Kill(true);
        Process.Dispose();
        File.Delete(LogPath);
    }
}

using System;
using System.Diagnostics;
using System.IO;

// Where the built programs and the stand-ins are, and a way to run one to its end.
static class Programs {
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    // The programs are built in the same configuration as the tests: bin/Debug/net10.0/ and so on.
    static readonly string Output = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
    public static readonly string Cli = Path.Combine(Root, "CyvatecCli", Output, "cyvatec");
    public static readonly string Supervisor = Path.Combine(Root, "CyvatecSupervisor", Output, "CyvatecSupervisor");
    public static readonly string Daemon = Path.Combine(Root, "stubs", "resources", "daemon", "bin", "cyvatec.mjs");

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "Cyvatec.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

    public static (int Code, string Output, string Error) Run(string program, params string[] args) {
        var start = new ProcessStartInfo(program, args) {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(30000)) { process.Kill(true); throw new TimeoutException(program); }
        return (process.ExitCode, output.Result, error.Result);
    }
}

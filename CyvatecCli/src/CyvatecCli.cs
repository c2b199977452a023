/*
 * Starts a bundled desktop executable as a Node runtime on a script two directories away,
 * forwarding every argument and returning the child's exit code. Any exception becomes a stderr
 * message and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

internal static class CyvatecCli {
  /// <summary>
  /// Follows Windows argument parsing: backslashes before a quote are doubled plus one, and a
  /// trailing run is doubled so the closing quote stays a delimiter; a\" becomes "a\\\"".
  /// </summary>
  private static string Quote(string value) {
    var quoted = new StringBuilder("\"");
    var backslashes = 0;
    foreach (var c in value) {
      if (c == '\\') {
        backslashes++;
      } else if (c == '"') {
        quoted.Append('\\', backslashes * 2 + 1).Append(c);
        backslashes = 0;
      } else {
        quoted.Append('\\', backslashes).Append(c);
        backslashes = 0;
      }
    }
    return quoted.Append('\\', backslashes * 2).Append('"').ToString();
  }

  public static int Main(string[] args) {
    try {
      var base_dir = AppDomain.CurrentDomain.BaseDirectory;
      var gui = Path.GetFullPath(Path.Combine(base_dir, "..", "..", "Cyvatec Bot.exe"));
      var daemon = Path.GetFullPath(Path.Combine(base_dir, "..", "daemon", "bin", "cyvatec.mjs"));
      if (!File.Exists(gui) || !File.Exists(daemon)) {
        throw new FileNotFoundException("Cyvatec Bot installation is incomplete. Reinstall the desktop app.");
      }
      var arguments = new StringBuilder(Quote(daemon));
      foreach (var argument in args) arguments.Append(' ').Append(Quote(argument));
      var start = new ProcessStartInfo(gui, arguments.ToString()) { UseShellExecute = false };
      // Electron honours this variable by running as plain Node on the script.
      start.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
      // Ctrl+C is swallowed here so the child, sharing the console, handles it while this process
      // waits.
      Console.CancelKeyPress += (sender, event_args) => { event_args.Cancel = true; };
      using (var process = Process.Start(start)) {
        if (process == null) throw new IOException("Could not start the bundled Cyvatec Bot command.");
        process.WaitForExit();
        return process.ExitCode;
      }
    } catch (Exception error) {
      Console.Error.WriteLine("cyvatec: " + error.Message);
      return 1;
    }
  }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// Windows supervisor: the host-side owner of one provider process tree.
//
// It connects to the daemon's named pipe and authenticates with the random
// token in CYVATEC_CONTROL_TOKEN (removed from the environment immediately
// and never logged). The provider's console handles arrive on descriptors
// 3-5 of the startup reserved data.
//
// The provider is launched inside a job object from daemon-sent executable,
// command-line, environment and working-directory frames.
//
// Pipe protocol (one LF-terminated ASCII command/receipt per line; the launch
// payload uses length-prefixed UTF-8 frames). Every command carries a
// daemon-chosen nonce:
//
//   hello <token> <pid> <session> <creation-time> <assembly-sha256>
//                              supervisor -> daemon
//   launch <nonce>             daemon -> supervisor; then one executable frame,
//                              an argument-frame count and that many frames
//                              (exactly one: the command line), an
//                              environment-frame count and that many frames
//                              (NAME=VALUE), and one working-directory frame
//   ready <nonce> <pid>        supervisor -> daemon, after the provider exists
//   launch-failed <nonce> <os-error> / job-collision <nonce>
//   go <nonce> / term <nonce> / kill <nonce> / reap <nonce> / probe <nonce>
//   abandon <nonce>            daemon -> supervisor: the daemon stopped waiting
//   exit <nonce>               daemon -> supervisor: clean shutdown request
//   provider-exit <code> -     supervisor -> daemon, when the provider exits

public static class CyvatecSupervisor {

    /// <summary>
    /// Guards log and pipe writes, and the provider handle and exitObserved, which the waiter
    /// thread shares.
    /// </summary>
    static readonly object sync = new object();

    const int CODE_OK = 0;
    const int CODE_INTERNAL = 1;
    const int CODE_NEVER_LAUNCHED = 10;   // daemon treats as never-launched
    const int CODE_LAUNCH_FAILED = 11;

    const uint ERROR_ALREADY_EXISTS = 183;
    const uint KILL_ON_JOB_CLOSE = 0x00002000;
    const uint STARTF_USESTDHANDLES = 0x00000100;
    const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;   // child gets UTF-16 env
    const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
    const uint CREATE_NO_WINDOW = 0x08000000;
    const uint FILE_FLAG_OVERLAPPED = 0x40000000;
    const int PROC_THREAD_ATTRIBUTE_HANDLE_LIST = 0x00020002;
    const int PROC_THREAD_ATTRIBUTE_JOB_LIST = 0x0002000D;

    // Frame-size ceilings. An elevated supervisor refuses, rather than
    // allocating, an impossible advertised field or count.
    const int MAX_FIELD = 16 << 20;
    const int MAX_COUNT = 1 << 16;

    static Stream pipe;
    static StreamWriter log;
    static IntPtr job = IntPtr.Zero;
    static IntPtr provider = IntPtr.Zero;
    static IntPtr[] slots;            // provider console handles

    static bool created;
    static bool cancelled;            // daemon abandoned or refused before launch
    static bool exitObserved;         // provider exit has been observed
    static bool reaped;               // reap acknowledged: control is terminal

    // ------------------------------------------------------------------
    // Windows FFI.
    // ------------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Startup {
        public uint size;
        public string reserved, desktop, title;
        public uint x, y, xsize, ysize, xchars, ychars, fill, flags;
        public ushort show;
        public ushort reservedSize;
        public IntPtr reservedData;
        public IntPtr input, output, error;
    }

    struct StartupEx {
        public Startup startup;
        public IntPtr attributes;
    }

    struct ProcessInfo {
        public IntPtr process, thread;
        public uint pid, tid;
    }

    struct Limits {
        public long processTime, jobTime;
        public uint flags;
        public UIntPtr minWorkingSet, maxWorkingSet;
        public uint active;
        public UIntPtr affinity;
        public uint priority, scheduling;
    }

    struct IO {
        public ulong readOperations, writeOperations, otherOperations;
        public ulong readBytes, writeBytes, otherBytes;
    }

    /// <summary>
    /// Field order mirrors the Win32 job limit structures. Extended's size is passed to
    /// SetInformationJobObject, so a missing or reordered field misplaces the flags.
    /// </summary>
    struct Extended {
        public Limits basic;
        public IO io;
        public UIntPtr processMemory, jobMemory, peakProcess, peakJob;
    }

    /// <summary>
    /// active is the number of processes currently in the job.
    /// </summary>
    struct Accounting {
        public long userTime, kernelTime, periodUserTime, periodKernelTime;
        public uint faults, total, active, terminated;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateJobObject(IntPtr attrs, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetInformationJobObject(IntPtr job, int kind,
        ref Extended info, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool QueryInformationJobObject(IntPtr job, int kind,
        out Accounting info, uint size, IntPtr returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool TerminateJobObject(IntPtr job, uint code);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcess(string app, StringBuilder args,
        IntPtr pa, IntPtr ta, bool inherit, uint flags,
        IntPtr env, string cwd, ref StartupEx startup, out ProcessInfo info);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool InitializeProcThreadAttributeList(IntPtr list, int count,
        int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags,
        IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);

    [DllImport("kernel32.dll")]
    static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateFile(string name, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Same layout as Startup, but the string fields stay raw pointers; only reservedSize and
    /// reservedData are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RawStartup {
        public uint size;
        public IntPtr reserved, desktop, title;
        public uint x, y, xsize, ysize, xchars, ychars, fill, flags;
        public ushort show;
        public ushort reservedSize;
        public IntPtr reservedData;
        public IntPtr input, output, error;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetStartupInfoW")]
    static extern void GetStartupInfo(ref RawStartup info);

    [DllImport("kernel32.dll")]
    static extern uint GetFileType(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(IntPtr handle, uint ms);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(IntPtr process, out uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(IntPtr process, out long creation,
        out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ProcessIdToSessionId(uint pid, out uint session);

    [DllImport("kernel32.dll")]
    static extern void SetLastError(uint code);

    // ------------------------------------------------------------------
    // Entry point.
    // ------------------------------------------------------------------

    public static int Main(string[] args) {
        if (args.Length != 3) return CODE_NEVER_LAUNCHED;

        // Record our own image digest before anything else; it is sent to
        // the daemon in the hello line.
        using (SHA256 digest = SHA256.Create()) {
            // This hashes the file at the assembly's location. The digest reaches the hello line
            // through this process's environment as 64 lowercase hex characters.
            byte[] image = File.ReadAllBytes(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            Environment.SetEnvironmentVariable("CYVATEC_SUPERVISOR_ASSEMBLY_SHA256",
                BitConverter.ToString(digest.ComputeHash(image))
                    .Replace("-", "").ToLowerInvariant());
        }

        return Run(args[0], args[1], args[2]);
    }

    // ------------------------------------------------------------------
    // Diagnostics: every receipt is recorded in the log; the token in the
    // hello line is never written.
    // ------------------------------------------------------------------

    static void Log(string text) {
        lock (sync) {
            // Logging never throws; a failed write is dropped.
            try { log.WriteLine(DateTime.UtcNow.ToString("o") + " " + text); }
            catch (Exception) { }
        }
    }

    static void Emit(string line) {
        lock (sync) {
            // The hello line carries the token, so only a placeholder is logged. The lock keeps
            // receipts from the waiter thread and the command loop from interleaving on the pipe.
            Log("> " + (line.StartsWith("hello ") ? "hello [redacted]" : line));
            try {
                byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            } catch (Exception e) { Log("receipt write failed: " + e.Message); }
        }
    }

    // Log the exit code, flush the log, and exit the process.
    static void Finish(int code) {
        Log("exit " + code);
        try { log.Flush(); } catch (Exception) { }
        // Environment.Exit does not return. Code after any call to Finish, OnEof or LaunchFailed
        // therefore runs only when that call did not happen.
        Environment.Exit(code);
    }

    // ------------------------------------------------------------------
    // Command parsing.
    // ------------------------------------------------------------------

    static bool IsNonce(string s) {
        // A nonce is 1 to 32 letters, digits or '-', so it never adds a space-separated field to a
        // receipt.
        if (s.Length == 0 || s.Length > 32) return false;
        foreach (char c in s)
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                  (c >= '0' && c <= '9') || c == '-'))
                return false;
        return true;
    }

    // A bounded decimal field: non-empty, ASCII digits only, at most `max`.
    // Rejects the signs and spaces that long.Parse accepts, and the hostile
    // counts a hand-edited daemon state could otherwise express.
    static bool ParseCount(string line, int max, out int value) {
        value = 0;
        // Ten digits always fit in a long, so the parse cannot overflow. For example, 4294967295
        // parses and is then refused by the max check.
        if (line.Length == 0 || line.Length > 10) return false;
        foreach (char c in line)
            if (c < '0' || c > '9') return false;
        long v = long.Parse(line);
        if (v > max) return false;
        value = (int) v;
        return true;
    }

    // One length-prefixed UTF-8 frame: a decimal byte length, LF, that many
    // bytes. EOF there is truncation -> the daemon-death path. A malformed
    // or oversize frame is logged and refused.
    static string Frame(ByteReader reader) {
        string header = reader.ReadLine();
        if (header == null) OnEof();
        // OnEof exits the process, so header is non-null from here on.
        int length;
        if (!ParseCount(header, MAX_FIELD, out length)) {
            Log("malformed launch length: " + header);
            return null;
        }
        byte[] bytes = reader.ReadBytes(length);
        if (bytes == null) OnEof();
        return Encoding.UTF8.GetString(bytes);
    }

    static List<string> Frames(ByteReader reader) {
        string header = reader.ReadLine();
        if (header == null) OnEof();
        int count;
        if (!ParseCount(header, MAX_COUNT, out count)) {
            Log("malformed launch count: " + header);
            return null;
        }
        List<string> items = new List<string>(count);
        for (int i = 0; i < count; i++) {
            string item = Frame(reader);
            if (item == null) return null;
            items.Add(item);
        }
        return items;
    }

    // The provider's console handles, taken from descriptors 3 to 5 of the
    // startup reserved data.
    static IntPtr[] ProviderSlots() {
        RawStartup raw = new RawStartup();
        raw.size = (uint) Marshal.SizeOf(typeof(RawStartup));
        GetStartupInfo(ref raw);
        if (raw.reservedData == IntPtr.Zero || raw.reservedSize < 4) return null;
        // The reserved block is a 4-byte descriptor count, then one flag byte per descriptor, then
        // one handle per descriptor. Descriptor d has its flag at 4 + d and its handle at 4 +
        // count + d * IntPtr.Size. For d = 3 with count 6 in a 64-bit process, that is byte 7 and
        // byte 34.
        int count = Marshal.ReadInt32(raw.reservedData);
        // At least six entries are needed to reach descriptor 5. The size check keeps every read
        // inside the block; count 6 needs 4 + 6 * 9 = 58 bytes in a 64-bit process.
        if (count < 6 || count > 256 ||
            raw.reservedSize < 4 + count * (1 + IntPtr.Size)) return null;
        IntPtr[] found = new IntPtr[3];
        for (int i = 0; i < 3; i++) {
            // Bit 0x01 of the flag byte marks the descriptor open.
            byte flags = Marshal.ReadByte(raw.reservedData, 7 + i);
            IntPtr handle = Marshal.ReadIntPtr(raw.reservedData, 4 + count + (3 + i) * IntPtr.Size);
            // A descriptor that is not open, or holds no valid handle, is
            // never usable as one of the three provider streams.
            if ((flags & 0x01) == 0 || handle == IntPtr.Zero ||
                handle == new IntPtr(-1)) return null;
            found[i] = handle;
        }
        return found;
    }

    public static int Run(string pipeName, string jobName, string logPath) {
        log = new StreamWriter(new FileStream(logPath, FileMode.Append,
            FileAccess.Write, FileShare.ReadWrite));
        // AutoFlush writes each record at once, so records already logged are on disk even if the
        // process ends abruptly.
        log.AutoFlush = true;
        try { return Serve(pipeName, jobName); }
        catch (Exception e) { Log("internal: " + e); Finish(CODE_INTERNAL); return CODE_INTERNAL; }
    }

    // Authenticate to the daemon, then serve its commands until exit.
    static int Serve(string pipeName, string jobName) {
        string token = Environment.GetEnvironmentVariable("CYVATEC_CONTROL_TOKEN");
        // Removed right after reading, so the token no longer sits in this process's environment.
        Environment.SetEnvironmentVariable("CYVATEC_CONTROL_TOKEN", null);
        if (string.IsNullOrEmpty(token)) { Log("no control token"); Finish(CODE_NEVER_LAUNCHED); }

        // Capture the provider's console handles.
        slots = ProviderSlots();
        if (slots == null) {
            Log("no provider stdio on descriptors 3 to 5");
            Finish(CODE_NEVER_LAUNCHED);
        }

        // Diagnostic: what each provider descriptor actually is, so a
        // supervisor that dies silently can be traced without the daemon.
        Log("provider stdio file types " + GetFileType(slots[0]) + " " +
            GetFileType(slots[1]) + " " + GetFileType(slots[2]));

        // The pipe is opened OVERLAPPED with read and write access.
        IntPtr handle = CreateFile(pipeName,
            0x80000000u /* GENERIC_READ */ | 0x40000000u /* GENERIC_WRITE */,
            0, IntPtr.Zero, 3 /* OPEN_EXISTING */, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
        if (handle == IntPtr.Zero || handle == new IntPtr(-1)) {
            Log("pipe open failed: " + Marshal.GetLastWin32Error());
            Finish(CODE_NEVER_LAUNCHED);
        }
        // This wraps the already connected handle, and isAsync is true to match
        // FILE_FLAG_OVERLAPPED.
        pipe = new NamedPipeClientStream(PipeDirection.InOut, true, true,
            new Microsoft.Win32.SafeHandles.SafePipeHandle(handle, true));
        ByteReader reader = new ByteReader(pipe);

        long creation, exitTime, kernel, user;
        if (!GetProcessTimes(GetCurrentProcess(), out creation, out exitTime,
                out kernel, out user)) { Log("GetProcessTimes failed"); Finish(CODE_INTERNAL); }
        uint pid = (uint) System.Diagnostics.Process.GetCurrentProcess().Id, session;
        if (!ProcessIdToSessionId(pid, out session)) {
            Log("ProcessIdToSessionId failed"); Finish(CODE_INTERNAL);
        }
        string digestText = Environment.GetEnvironmentVariable(
            "CYVATEC_SUPERVISOR_ASSEMBLY_SHA256");
        // The variable only carried the digest from Main to the hello line.
        Environment.SetEnvironmentVariable("CYVATEC_SUPERVISOR_ASSEMBLY_SHA256", null);
        // The pid, session and creation time identify this exact process instance; a later process
        // reusing the pid has a different creation time. The creation time is the raw FILETIME
        // count, printed unsigned.
        Emit("hello " + token + " " + pid + " " + session + " " +
            (ulong) creation + " " + digestText);

        string line = reader.ReadLine();
        // Only the exact reply ok authenticates. Anything else, including EOF, ends the supervisor
        // as never launched.
        if (line != "ok") {
            Log("not authenticated: " + (line == null ? "EOF" : line));
            Finish(CODE_NEVER_LAUNCHED);
        }
        Log("authenticated; job " + jobName);

        while (true) {
            string command = reader.ReadLine();
            if (command == null) OnEof();
            string[] parts = command.Split(' ');
            // A command is exactly a verb and a nonce. A bad line is logged and skipped, and the
            // loop reads the next line.
            if (parts.Length != 2 || !IsNonce(parts[1])) {
                Log("malformed command: " + command);
                continue;
            }
            string nonce = parts[1];
            switch (parts[0]) {
            case "launch":
                OnLaunch(nonce, reader, jobName);
                break;
            case "go":
                // The provider runs as soon as it is created, so go is always refused; the suffix
                // only says why.
                Emit("refused go " + nonce + (cancelled ? " cancelled" :
                    !created ? " not-launched" : " already-sent"));
                break;
            case "abandon":
                cancelled = true;
                // After launch, abandon only sets the flag, and the provider keeps running.
                if (!created) Finish(CODE_NEVER_LAUNCHED);
                break;
            case "term":
            case "kill":
                OnRung(parts[0], nonce);
                break;
            case "reap":
                OnReap(nonce);
                break;
            case "probe":
                OnProbe(nonce);
                break;
            case "exit":
                // With KILL_ON_JOB_CLOSE set, closing the job handle ends every process still in
                // the job once no other handle keeps it open.
                if (job != IntPtr.Zero) CloseHandle(job);
                Finish(CODE_OK);
                break;
            default:
                Log("unknown command: " + parts[0]);
                break;
            }
        }
    }

    static void OnLaunch(string nonce, ByteReader reader, string jobName) {
        // Every frame is consumed BEFORE the accepted/refused decision, so a
        // refused launch leaves the frame stream aligned.
        string executable = Frame(reader);
        if (executable == null) return;
        List<string> arguments = Frames(reader);
        if (arguments == null) return;
        List<string> environment = Frames(reader);
        if (environment == null) return;
        string workingDirectory = Frame(reader);
        if (workingDirectory == null) return;

        if (cancelled) { Emit("refused launch " + nonce + " cancelled"); return; }
        if (created) { Emit("refused launch " + nonce + " already-created"); return; }
        if (arguments.Count != 1) {
            Log("launch needs exactly one argument frame, the command line; got " +
                arguments.Count);
            return;
        }
        created = true;

        // The job is named by the daemon and created before the provider
        // process exists.
        SetLastError(0);
        job = CreateJobObject(IntPtr.Zero, jobName);
        int error = Marshal.GetLastWin32Error();
        // LaunchFailed exits, so the collision check below never sees a zero handle.
        if (job == IntPtr.Zero) LaunchFailed(nonce, error);
        // CreateJobObject SUCCEEDS on a name that already exists, returning
        // a handle onto the existing job; that job is never adopted.
        if (error == ERROR_ALREADY_EXISTS) {
            CloseHandle(job);
            job = IntPtr.Zero;
            Emit("job-collision " + nonce);
            Finish(CODE_LAUNCH_FAILED);
        }
        Extended info = new Extended();
        // KILL_ON_JOB_CLOSE ties the whole tree to this handle: once the job handle is closed, for
        // example when the supervisor exits, every process in the job is terminated. Kind 9 is the
        // extended limit class.
        info.basic.flags = KILL_ON_JOB_CLOSE;
        if (!SetInformationJobObject(job, 9 /* Extended */, ref info,
                (uint) Marshal.SizeOf(typeof(Extended))))
            LaunchFailed(nonce, Marshal.GetLastWin32Error());

        // Provider console handles are made inheritable, and the child's
        // handle list is EXACTLY the standard-input/output/error trio.
        foreach (IntPtr h in slots)
            if (!SetHandleInformation(h, 0x1 /* HANDLE_FLAG_INHERIT */, 0x1))
                LaunchFailed(nonce, Marshal.GetLastWin32Error());

        IntPtr listSize = IntPtr.Zero;
        // This first call passes no buffer only to learn the required size, and its failure is
        // expected. The two slots are the handle list and the job list.
        InitializeProcThreadAttributeList(IntPtr.Zero, 2, 0, ref listSize);
        IntPtr list = Marshal.AllocHGlobal(listSize);
        if (!InitializeProcThreadAttributeList(list, 2, 0, ref listSize))
            LaunchFailed(nonce, Marshal.GetLastWin32Error());

        IntPtr handles = Marshal.AllocHGlobal(IntPtr.Size * 3);
        for (int i = 0; i < 3; i++) Marshal.WriteIntPtr(handles, i * IntPtr.Size, slots[i]);
        // Only listed handles are inherited, even though CreateProcess is called with inheritance
        // on, so the control pipe and the job handle are not passed on. Each listed handle must
        // already be inheritable, which the step above ensures.
        if (!UpdateProcThreadAttribute(list, 0, (IntPtr) PROC_THREAD_ATTRIBUTE_HANDLE_LIST,
                handles, (IntPtr) (IntPtr.Size * 3), IntPtr.Zero, IntPtr.Zero))
            LaunchFailed(nonce, Marshal.GetLastWin32Error());

        // The job list confines any helper the provider spawns.
        IntPtr jobList = Marshal.AllocHGlobal(IntPtr.Size);
        Marshal.WriteIntPtr(jobList, job);
        // Joining at creation puts the provider in the job before it runs any code, so nothing it
        // starts can slip out between creation and assignment.
        if (!UpdateProcThreadAttribute(list, 0, (IntPtr) PROC_THREAD_ATTRIBUTE_JOB_LIST,
                jobList, (IntPtr) IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
            LaunchFailed(nonce, Marshal.GetLastWin32Error());

        // The exact child environment: UTF-16 NAME=VALUE entries.
        StringBuilder block = new StringBuilder();
        // Each entry ends with NUL and the block ends with one more, so [A=1, B=2] becomes
        // A=1\0B=2\0\0. An empty list still needs two NULs, which the extra append supplies.
        foreach (string entry in environment) block.Append(entry).Append('\0');
        if (environment.Count == 0) block.Append('\0');
        block.Append('\0');

        IntPtr envBlock = Marshal.StringToHGlobalUni(block.ToString());
        StartupEx startup = new StartupEx();
        startup.startup.size = (uint) Marshal.SizeOf(typeof(StartupEx));
        startup.startup.flags = STARTF_USESTDHANDLES;
        startup.startup.input = slots[0];
        startup.startup.output = slots[1];
        startup.startup.error = slots[2];
        startup.attributes = list;

        ProcessInfo process;
        // The command line goes in a StringBuilder because CreateProcessW may write into that
        // buffer.
        bool launched = CreateProcess(
            // The daemon-resolved program, or null to take it from the
            // command line.
            executable.Length == 0 ? null : executable,
            // The exact command line sent by the daemon.
            new StringBuilder(arguments[0]),
            IntPtr.Zero, IntPtr.Zero, true,
            CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT | EXTENDED_STARTUPINFO_PRESENT,
            envBlock, workingDirectory.Length == 0 ? null : workingDirectory,
            ref startup, out process);
        // The error is read before the cleanup calls below, which could replace it.
        int launchError = Marshal.GetLastWin32Error();

        // The attribute list, handle array and job array must stay allocated until CreateProcess
        // returns.
        DeleteProcThreadAttributeList(list);
        Marshal.FreeHGlobal(list); Marshal.FreeHGlobal(handles); Marshal.FreeHGlobal(jobList);
        Marshal.FreeHGlobal(envBlock);
        if (!launched) LaunchFailed(nonce, launchError);
        CloseHandle(process.thread);

        // Published under the lock before the waiter thread, which reads it, is started.
        lock (sync) provider = process.process;
        Emit("ready " + nonce + " " + process.pid);

        // Close the provider console handles; they exist only to be
        // inherited. A failed close is logged with its descriptor, because
        // a supervisor that dies silently is otherwise hard to trace.
        for (int i = 0; i < 3; i++)
            if (!CloseHandle(slots[i]))
                Log("close of provider descriptor " + (3 + i) + " failed: " +
                    Marshal.GetLastWin32Error());

        // A second launch is always refused, so at most one waiter exists.
        Thread waiter = new Thread(WaitProvider); waiter.IsBackground = true; waiter.Start();
    }

    // Report a launch-side failure, release the job, and retire.
    static void LaunchFailed(string nonce, int error) {
        Emit("launch-failed " + nonce + " " + error);
        if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
        Finish(CODE_LAUNCH_FAILED);
    }

    static void WaitProvider() {
        WaitForSingleObject(provider, 0xFFFFFFFF);
        uint code;
        bool known = GetExitCodeProcess(provider, out code);
        // Publish the exit before writing the receipt, so a concurrent reap
        // sees it.
        lock (sync) exitObserved = true;
        // This reports the provider process itself. Other processes may still be in the job, which
        // probe shows.
        Emit(known ? "provider-exit " + code + " -" : "provider-exit - -");
    }

    static void OnRung(string rung, string nonce) {
        if (!created) { Emit("refused " + rung + " " + nonce + " not-launched"); cancelled = true; return; }
        if (reaped) { Emit("refused " + rung + " " + nonce + " reaped"); return; }
        if (rung == "term") { Emit("accepted term " + nonce); return; }
        // This ends every process in the job with exit code 1, not only the provider.
        if (TerminateJobObject(job, CODE_INTERNAL))
            Emit("sent kill " + nonce);
        else
            Emit("refused kill " + nonce + " " + Marshal.GetLastWin32Error());
    }

    static void OnReap(string nonce) {
        if (!created) { Emit("refused reap " + nonce + " not-launched"); return; }
        bool observed;
        // Read under the lock because the waiter thread writes it.
        lock (sync) observed = exitObserved;
        // A reap is accepted only after the waiter has published the exit. From then on, term and
        // kill are refused.
        if (!observed) { Emit("not-ready " + nonce); return; }
        reaped = true;
        Emit("reaped " + nonce);
    }

    static void OnProbe(string nonce) {
        if (!created) { Emit("refused probe " + nonce + " not-launched"); return; }
        Accounting info;
        if (!QueryInformationJobObject(job, 1 /* Basic */, out info,
                (uint) Marshal.SizeOf(typeof(Accounting)), IntPtr.Zero)) {
            Emit("probe-unknown " + nonce + " " + Marshal.GetLastWin32Error());
            return;
        }
        // active counts every process in the job, so live can persist after the provider itself
        // has exited.
        Emit((info.active == 0 ? "empty " : "live ") + nonce);
    }

    // EOF with the job still possibly populated is daemon-ownership loss:
    // terminate the owned job, then wait until it is empty before the
    // supervisor retires. Never-launched EOF has no job and nothing to kill.
    static void OnEof() {
        Log("command EOF");
        if (!created) Finish(CODE_NEVER_LAUNCHED);
        // TerminateJobObject only starts termination, so the job is polled every 10 ms until no
        // process remains. The loop leaves only through Finish.
        if (!TerminateJobObject(job, CODE_INTERNAL))
            Log("daemon-death TerminateJobObject: " + Marshal.GetLastWin32Error());
        while (true) {
            Accounting info;
            if (!QueryInformationJobObject(job, 1, out info,
                    (uint) Marshal.SizeOf(typeof(Accounting)), IntPtr.Zero)) {
                Log("daemon-death probe: " + Marshal.GetLastWin32Error());
                Finish(CODE_INTERNAL);
            }
            if (info.active == 0) {
                CloseHandle(job);
                Finish(CODE_OK);
            }
            Thread.Sleep(10);
        }
    }

    // Buffered reader of LF-terminated lines and exact byte counts over the
    // control pipe.
    sealed class ByteReader {
        readonly Stream stream;
        readonly byte[] buffer = new byte[1 << 16];
        int length, position;
        public ByteReader(Stream s) { stream = s; }
        bool Fill() {
            // A zero-byte read, an I/O error and a disposed stream all count as end of stream.
            try { length = stream.Read(buffer, 0, buffer.Length); position = 0; return length > 0; }
            catch (IOException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }
        public string ReadLine() {
            // A line longer than 4096 bytes is a malformed stream and is
            // treated as EOF.
            MemoryStream line = new MemoryStream();
            while (true) {
                if (position == length && !Fill()) return null;
                byte b = buffer[position++];
                if (b == 0x0A) return Encoding.ASCII.GetString(line.ToArray());
                // Up to 4096 bytes before the LF are accepted. The 4097th non-LF byte makes the
                // read return null, which callers treat as EOF.
                if (line.Length >= 4096) return null;
                line.WriteByte(b);
            }
        }
        public byte[] ReadBytes(int count) {
            // A zero count returns an empty array without reading the pipe.
            byte[] data = new byte[count];
            int done = 0;
            while (done < count) {
                if (position == length && !Fill()) return null;
                int n = Math.Min(count - done, length - position);
                Array.Copy(buffer, position, data, done, n);
                position += n; done += n;
            }
            return data;
        }
    }
}

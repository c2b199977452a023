/* Stand-in for the Windows API (kernel32.dll) that CyvatecSupervisor calls, for Linux.
 *
 * Built by CyvatecSupervisor/CyvatecSupervisor.csproj into the supervisor's output folder as
 * libkernel32.dll.so, the name under which .NET on Linux looks for [DllImport("kernel32.dll")]. It
 * exports the entry points that the supervisor declares, by the names that it declares, and does
 * their work with Linux calls. Strings arrive as UTF-16. A failed call sets errno to the Win32 error
 * code, which the runtime hands to Marshal.GetLastWin32Error.
 *
 * A descriptor is its own handle; a job, a process and a thread are small heap objects. A job here is
 * a process group: a process of the job that makes its own group or session leaves it. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <spawn.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <sys/wait.h>
#include <uchar.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_BAD_LENGTH 24
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_BAD_EXE_FORMAT 193
#define ERROR_DIRECTORY 267
#define STILL_ACTIVE 259
#define WAIT_FAILED 0xFFFFFFFF
#define KILL_ON_JOB_CLOSE 0x2000
#define STARTF_USESTDHANDLES 0x100
#define CREATE_UNICODE_ENVIRONMENT 0x400
#define EXTENDED_STARTUPINFO_PRESENT 0x80000
#define PROC_THREAD_ATTRIBUTE_JOB_LIST 0x2000D

enum kind { JOB = 0x4a4f4221, PROCESS, THREAD };

struct job {
    enum kind kind;
    int name;           /* the abstract socket that holds the name, or -1 */
    pid_t group;        /* the job's process group, 0 until a process joins */
    uint32_t limits;
    int terminated;     /* TerminateJobObject was called, with this code */
    uint32_t code;
    int closed;
    struct job *next;   /* every job, for the kill at process exit */
};

struct process {
    enum kind kind;
    pid_t pid;
    struct job *job;
    int exited, status;
};

struct startup {
    uint32_t size;
    void *reserved, *desktop, *title;
    uint32_t x, y, xsize, ysize, xchars, ychars, fill, flags;
    uint16_t show, reservedSize;
    unsigned char *reservedData;
    HANDLE input, output, error;
};

struct attribute_list {
    int count, used;
    struct { uintptr_t attribute; void *value; size_t size; } entries[];
};

struct startup_ex {
    struct startup startup;
    struct attribute_list *attributes;
};

struct process_info {
    HANDLE process, thread;
    uint32_t pid, tid;
};

struct accounting {
    int64_t userTime, kernelTime, periodUserTime, periodKernelTime;
    uint32_t faults, total, active, terminated;
};

/* The extended limit structure: the basic limits' flags sit at byte 16 of its 144. */
struct extended {
    int64_t processTime, jobTime;
    uint32_t flags;
    unsigned char rest[144 - 20];
};

static struct job *jobs;

static BOOL fail(int error) {
    errno = error;
    return 0;
}

static int win32_error(int error) {
    switch (error) {
    case ENOENT: case ECONNREFUSED: return ERROR_FILE_NOT_FOUND;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOTDIR: return ERROR_DIRECTORY;
    case ENOEXEC: return ERROR_BAD_EXE_FORMAT;
    case EADDRINUSE: return ERROR_ALREADY_EXISTS;
    default: return ERROR_GEN_FAILURE;
    }
}

/* Heap objects lie far above any descriptor number. */
static int is_descriptor(HANDLE handle) {
    return (uintptr_t) handle < 0x10000;
}

static enum kind kind_of(HANDLE handle) {
    return is_descriptor(handle) || handle == (HANDLE) -1 ? 0 : *(enum kind *) handle;
}

/* A NUL-terminated UTF-16 string as a new UTF-8 string. */
static char *utf8(const char16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *at++ = c;
        } else if (c < 0x800) {
            *at++ = 0xC0 | c >> 6;
            *at++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *at++ = 0xE0 | c >> 12;
            *at++ = 0x80 | (c >> 6 & 0x3F);
            *at++ = 0x80 | (c & 0x3F);
        } else {
            *at++ = 0xF0 | c >> 18;
            *at++ = 0x80 | (c >> 12 & 0x3F);
            *at++ = 0x80 | (c >> 6 & 0x3F);
            *at++ = 0x80 | (c & 0x3F);
        }
    }
    *at = 0;
    return out;
}

void SetLastError(uint32_t code) {
    errno = code;
}

/* Descriptors 0 to 5 in the reserved-data layout that the supervisor reads: a 4-byte count, a flag
 * byte each (0x01: inherited, that is open without close-on-exec), then a handle each. */
void GetStartupInfoW(struct startup *info) {
    static unsigned char block[4 + 6 + 6 * sizeof(HANDLE)];
    int32_t count = 6;
    memcpy(block, &count, 4);
    for (intptr_t fd = 0; fd < count; fd++) {
        int flags = fcntl(fd, F_GETFD);
        block[4 + fd] = flags != -1 && !(flags & FD_CLOEXEC) ? 0x01 : 0;
        memcpy(block + 4 + count + fd * sizeof(HANDLE), &fd, sizeof(HANDLE));
    }
    info->reservedSize = sizeof block;
    info->reservedData = block;
}

uint32_t GetFileType(HANDLE handle) {
    struct stat status;
    if (fstat((intptr_t) handle, &status) != 0) return 0;
    if (S_ISREG(status.st_mode)) return 1;
    if (S_ISCHR(status.st_mode)) return 2;
    return S_ISFIFO(status.st_mode) || S_ISSOCK(status.st_mode) ? 3 : 0;
}

/* The pipe that the daemon named is a Unix-domain socket at that path. */
HANDLE CreateFile(const char16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, HANDLE template) {
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    char *path = utf8(name);
    strncpy(address.sun_path, path, sizeof address.sun_path - 1);
    free(path);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd != -1 && connect(fd, (struct sockaddr *) &address, sizeof address) != 0) {
        int error = errno;
        close(fd);
        fd = -1;
        errno = error;
    }
    if (fd == -1) errno = win32_error(errno);
    return (HANDLE) (intptr_t) fd;
}

BOOL SetHandleInformation(HANDLE handle, uint32_t mask, uint32_t flags) {
    int fd = (intptr_t) handle, current = fcntl(fd, F_GETFD);
    if (current == -1) return fail(ERROR_INVALID_HANDLE);
    if (mask & 1) current = flags & 1 ? current & ~FD_CLOEXEC : current | FD_CLOEXEC;
    return fcntl(fd, F_SETFD, current) == 0 || fail(win32_error(errno));
}

HANDLE GetCurrentProcess(void) {
    return (HANDLE) -1;
}

/* This process's creation time as a FILETIME count: 100 ns units since 1601-01-01 UTC. */
BOOL GetProcessTimes(HANDLE process, int64_t *creation, int64_t *exit, int64_t *kernel,
                     int64_t *user) {
    char line[1024];
    unsigned long long start = 0, boot = 0;
    FILE *file = fopen("/proc/self/stat", "r");
    if (!file) return fail(ERROR_ACCESS_DENIED);
    size_t length = fread(line, 1, sizeof line - 1, file);
    fclose(file);
    line[length] = 0;
    /* The start time is field 22; the fields from the third on follow the command's ')'. */
    char *field = strrchr(line, ')');
    for (int i = 2; field && i < 22; i++) field = strchr(field + 1, ' ');
    if (!field) return fail(ERROR_GEN_FAILURE);
    start = strtoull(field + 1, NULL, 10);
    file = fopen("/proc/stat", "r");
    if (!file) return fail(ERROR_ACCESS_DENIED);
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "btime %llu", &boot) == 1) break;
    fclose(file);
    long ticks = sysconf(_SC_CLK_TCK);
    *creation = (int64_t) (boot * 10000000ULL + start * 10000000ULL / ticks + 116444736000000000ULL);
    *exit = *kernel = *user = 0;
    return 1;
}

BOOL ProcessIdToSessionId(uint32_t pid, uint32_t *session) {
    pid_t id = getsid(pid);
    if (id == -1) return fail(win32_error(errno));
    *session = id;
    return 1;
}

static void kill_group(struct job *job) {
    if (job->group > 0) kill(-job->group, SIGKILL);
}

/* As Windows closes a process's handles when it exits, a job still open with KILL_ON_JOB_CLOSE
 * ends its processes then. */
static void close_jobs_at_exit(void) {
    for (struct job *job = jobs; job; job = job->next)
        if (!job->closed && job->limits & KILL_ON_JOB_CLOSE) kill_group(job);
}

/* The name is held by an abstract socket bound under it, which frees it when closed or when this
 * process ends. A name that is taken still gives a handle, with ERROR_ALREADY_EXISTS. */
HANDLE CreateJobObject(void *attributes, const char16_t *name) {
    struct job *job = calloc(1, sizeof *job);
    job->kind = JOB;
    job->name = -1;
    int error = 0;
    if (name) {
        struct sockaddr_un address = { .sun_family = AF_UNIX };
        char *text = utf8(name);
        snprintf(address.sun_path + 1, sizeof address.sun_path - 1, "cyvatec-job:%s", text);
        free(text);
        job->name = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
        socklen_t size = offsetof(struct sockaddr_un, sun_path) + 1 + strlen(address.sun_path + 1);
        if (job->name == -1 || bind(job->name, (struct sockaddr *) &address, size) != 0) {
            error = win32_error(errno);
            if (job->name != -1) close(job->name);
            job->name = -1;
        }
    }
    if (!jobs) atexit(close_jobs_at_exit);
    job->next = jobs;
    jobs = job;
    errno = error;
    return job;
}

BOOL SetInformationJobObject(HANDLE handle, int kind, struct extended *info, uint32_t size) {
    if (kind_of(handle) != JOB || kind != 9) return fail(ERROR_INVALID_PARAMETER);
    if (size != sizeof *info) return fail(ERROR_BAD_LENGTH);
    ((struct job *) handle)->limits = info->flags;
    return 1;
}

/* ActiveProcesses: the live processes (not zombies) of the job's group, read from /proc. */
BOOL QueryInformationJobObject(HANDLE handle, int kind, struct accounting *info, uint32_t size,
                               void *returned) {
    if (kind_of(handle) != JOB || kind != 1) return fail(ERROR_INVALID_PARAMETER);
    if (size != sizeof *info) return fail(ERROR_BAD_LENGTH);
    struct job *job = handle;
    memset(info, 0, sizeof *info);
    DIR *proc = opendir("/proc");
    if (!proc) return fail(ERROR_ACCESS_DENIED);
    struct dirent *entry;
    while (job->group > 0 && (entry = readdir(proc))) {
        char path[300], line[1024], state;
        int group;
        snprintf(path, sizeof path, "/proc/%s/stat", entry->d_name);
        FILE *file = fopen(path, "r");
        if (!file) continue;
        size_t length = fread(line, 1, sizeof line - 1, file);
        fclose(file);
        line[length] = 0;
        char *fields = strrchr(line, ')');
        if (fields && sscanf(fields + 1, " %c %*d %d", &state, &group) == 2 &&
            group == job->group && state != 'Z' && state != 'X')
            info->active++;
    }
    closedir(proc);
    return 1;
}

BOOL TerminateJobObject(HANDLE handle, uint32_t code) {
    if (kind_of(handle) != JOB) return fail(ERROR_INVALID_HANDLE);
    struct job *job = handle;
    job->terminated = 1;
    job->code = code;
    kill_group(job);
    return 1;
}

BOOL InitializeProcThreadAttributeList(struct attribute_list *list, int count, int flags,
                                       size_t *size) {
    size_t needed = sizeof *list + count * sizeof list->entries[0];
    if (!list || *size < needed) {
        *size = needed;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    list->count = count;
    list->used = 0;
    return 1;
}

/* The value is kept by pointer, not copied, as on Windows. */
BOOL UpdateProcThreadAttribute(struct attribute_list *list, uint32_t flags, uintptr_t attribute,
                               void *value, size_t size, void *previous, size_t *returned) {
    if (list->used == list->count) return fail(ERROR_INSUFFICIENT_BUFFER);
    list->entries[list->used].attribute = attribute;
    list->entries[list->used].value = value;
    list->entries[list->used++].size = size;
    return 1;
}

void DeleteProcThreadAttributeList(struct attribute_list *list) {
    list->used = 0;
}

/* Splits a command line by the Windows rules: 2n backslashes before a quote give n and the quote
 * toggles quoting, 2n+1 give n and a literal quote; other backslashes stay. */
static char **split(const char *line, char *out) {
    char **argv = calloc(strlen(line) / 2 + 2, sizeof *argv);
    int argc = 0;
    const char *at = line;
    while (1) {
        while (*at == ' ' || *at == '\t') at++;
        if (!*at) break;
        argv[argc++] = out;
        int quoted = 0;
        while (*at && (quoted || (*at != ' ' && *at != '\t'))) {
            size_t backslashes = 0;
            while (*at == '\\') backslashes++, at++;
            if (*at == '"') {
                for (size_t i = 0; i < backslashes / 2; i++) *out++ = '\\';
                if (backslashes % 2) *out++ = '"';
                else quoted = !quoted;
                at++;
            } else {
                for (size_t i = 0; i < backslashes; i++) *out++ = '\\';
                if (*at && (quoted || (*at != ' ' && *at != '\t'))) *out++ = *at++;
            }
        }
        *out++ = 0;
    }
    return argv;
}

/* Runs the program in the job's new process group with exactly the given environment, working
 * directory and standard handles; no other descriptor passes to it. A failure runs nothing. */
BOOL CreateProcess(const char16_t *app, char16_t *command, void *process_security,
                   void *thread_security, BOOL inherit, uint32_t flags, char16_t *environment,
                   const char16_t *directory, struct startup_ex *startup,
                   struct process_info *info) {
    struct job *job = NULL;
    if (flags & EXTENDED_STARTUPINFO_PRESENT && startup->attributes)
        for (int i = 0; i < startup->attributes->used; i++)
            if (startup->attributes->entries[i].attribute == PROC_THREAD_ATTRIBUTE_JOB_LIST)
                job = *(struct job **) startup->attributes->entries[i].value;

    char *line = utf8(command), *words = malloc(strlen(line) + 1), **argv = split(line, words);
    char *program = app ? utf8(app) : argv[0] ? strdup(argv[0]) : NULL;
    char *folder = directory ? utf8(directory) : NULL;
    char **envp = NULL;
    if (environment && flags & CREATE_UNICODE_ENVIRONMENT) {
        size_t count = 0;
        for (char16_t *entry = environment; *entry; count++)
            while (*entry++) {}
        envp = calloc(count + 1, sizeof *envp);
        count = 0;
        for (char16_t *entry = environment; *entry; count++) {
            envp[count] = utf8(entry);
            while (*entry++) {}
        }
    }

    struct stat status;
    int error = 0;
    pid_t pid;
    if (!program) {
        error = ERROR_FILE_NOT_FOUND;
    } else if (folder && (stat(folder, &status) != 0 || !S_ISDIR(status.st_mode))) {
        error = ERROR_DIRECTORY;
    } else {
        posix_spawn_file_actions_t actions;
        posix_spawnattr_t attributes;
        sigset_t signals;
        posix_spawn_file_actions_init(&actions);
        if (startup->startup.flags & STARTF_USESTDHANDLES) {
            posix_spawn_file_actions_adddup2(&actions, (intptr_t) startup->startup.input, 0);
            posix_spawn_file_actions_adddup2(&actions, (intptr_t) startup->startup.output, 1);
            posix_spawn_file_actions_adddup2(&actions, (intptr_t) startup->startup.error, 2);
        }
        posix_spawn_file_actions_addclosefrom_np(&actions, 3);
        if (folder) posix_spawn_file_actions_addchdir_np(&actions, folder);
        posix_spawnattr_init(&attributes);
        posix_spawnattr_setflags(&attributes, POSIX_SPAWN_SETPGROUP | POSIX_SPAWN_SETSIGDEF |
                                 POSIX_SPAWN_SETSIGMASK);
        posix_spawnattr_setpgroup(&attributes, 0);
        sigfillset(&signals);
        posix_spawnattr_setsigdefault(&attributes, &signals);
        sigemptyset(&signals);
        posix_spawnattr_setsigmask(&attributes, &signals);
        extern char **environ;
        int result = (app ? posix_spawn : posix_spawnp)(&pid, program, &actions, &attributes, argv,
                                                       envp ? envp : environ);
        if (result != 0) error = win32_error(result);
        posix_spawn_file_actions_destroy(&actions);
        posix_spawnattr_destroy(&attributes);
    }

    if (envp)
        for (char **entry = envp; *entry; entry++) free(*entry);
    free(envp);
    free(folder);
    free(program);
    free(words);
    free(argv);
    free(line);
    if (error) return fail(error);

    if (job && !job->group) job->group = pid;
    struct process *process = calloc(1, sizeof *process);
    process->kind = PROCESS;
    process->pid = pid;
    process->job = job;
    enum kind *thread = malloc(sizeof *thread);
    *thread = THREAD;
    info->process = process;
    info->thread = thread;
    info->pid = info->tid = pid;
    return 1;
}

uint32_t WaitForSingleObject(HANDLE handle, uint32_t milliseconds) {
    struct process *process = handle;
    if (kind_of(handle) != PROCESS) return WAIT_FAILED;
    while (!process->exited)
        if (waitpid(process->pid, &process->status, 0) == process->pid) process->exited = 1;
        else if (errno != EINTR) return WAIT_FAILED;
    return 0;
}

BOOL GetExitCodeProcess(HANDLE handle, uint32_t *code) {
    struct process *process = handle;
    if (kind_of(handle) != PROCESS) return fail(ERROR_INVALID_HANDLE);
    if (!process->exited && waitpid(process->pid, &process->status, WNOHANG) == process->pid)
        process->exited = 1;
    if (!process->exited) *code = STILL_ACTIVE;
    else if (WIFEXITED(process->status)) *code = WEXITSTATUS(process->status);
    else if (process->job && process->job->terminated && WTERMSIG(process->status) == SIGKILL)
        *code = process->job->code;
    else *code = 128 + WTERMSIG(process->status);
    return 1;
}

/* A job frees its name and, with KILL_ON_JOB_CLOSE, kills its group; its memory stays, as a
 * process handle may still point at it. */
BOOL CloseHandle(HANDLE handle) {
    if (handle == (HANDLE) -1) return 1;
    if (is_descriptor(handle))
        return close((intptr_t) handle) == 0 || fail(win32_error(errno));
    if (kind_of(handle) == JOB) {
        struct job *job = handle;
        if (job->closed) return fail(ERROR_INVALID_HANDLE);
        job->closed = 1;
        if (job->name != -1) close(job->name);
        if (job->limits & KILL_ON_JOB_CLOSE) kill_group(job);
        return 1;
    }
    free(handle);
    return 1;
}

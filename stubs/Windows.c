/*
 * Stand-in for the parts of the Windows API that ShutdownAgent calls (Kernel32.dll, User32.dll,
 * Advapi32.dll, Wtsapi32.dll), for running it on Linux under Mono. The build makes one shared
 * library, Kernel32.dll, and links the other names to it; LD_PRELOAD must name it, since Mono
 * maps kernel32.dll to its own runtime.
 *
 * Named pipes are Unix sockets (SOCK_SEQPACKET keeps messages whole) in /tmp/win32-pipes.
 * There is one Terminal Services session, 0, and it is active. Message boxes and
 * ExitWindowsEx are only written to stderr and to the file that WIN32_LOG names; nothing is
 * shut down. CreateProcessAsUser starts the command line, a .exe through mono.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <fcntl.h>
#include <unistd.h>
#include <linux/close_range.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <sys/wait.h>

typedef int BOOL;
typedef unsigned int DWORD;
typedef void *HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)(long)-1)
#define PIPE_DIRECTORY "/tmp/win32-pipes"
#define PIPE_PREFIX "\\\\.\\pipe\\"

/* A handle: a pipe's listening socket and its connection, or neither for tokens and processes. */
struct handle
{
    int listener;
    int connection;
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)];
};

static HANDLE new_handle(int listener, int connection)
{
    struct handle *h = calloc(1, sizeof *h);
    h->listener = listener;
    h->connection = connection;
    return h;
}

static void write_log(const char *format, ...)
{
    char line[2048];
    va_list args;
    va_start(args, format);
    vsnprintf(line, sizeof line, format, args);
    va_end(args);
    fprintf(stderr, "%s\n", line);
    const char *name = getenv("WIN32_LOG");
    FILE *log = name ? fopen(name, "a") : NULL;
    if (log)
    {
        fprintf(log, "%s\n", line);
        fclose(log);
    }
}

/* Fills address with the socket path of the pipe \\.\pipe\NAME. */
static BOOL pipe_address(const char *name, struct sockaddr_un *address)
{
    if (strncasecmp(name, PIPE_PREFIX, strlen(PIPE_PREFIX)) != 0)
    {
        errno = ENOENT;
        return 0;
    }
    memset(address, 0, sizeof *address);
    address->sun_family = AF_UNIX;
    snprintf(address->sun_path, sizeof address->sun_path, "%s/%s", PIPE_DIRECTORY, name + strlen(PIPE_PREFIX));
    return 1;
}

/* ---- Kernel32.dll ---- */

BOOL CloseHandle(HANDLE object)
{
    struct handle *h = object;
    if (h == NULL || object == INVALID_HANDLE_VALUE)
    {
        errno = EBADF;
        return 0;
    }
    if (h->connection >= 0) close(h->connection);
    if (h->listener >= 0)
    {
        close(h->listener);
        unlink(h->path);
    }
    free(h);
    return 1;
}

DWORD FormatMessage(DWORD flags, const void *source, DWORD messageId, DWORD languageId, char *buffer, DWORD size, void *arguments)
{
    snprintf(buffer, size, "%s", strerror(messageId));
    return strlen(buffer);
}

HANDLE CreateNamedPipe(const char *name, DWORD openMode, DWORD pipeMode, DWORD maxInstances, DWORD outBufferSize, DWORD inBufferSize, DWORD defaultTimeOut, void *securityAttributes)
{
    struct sockaddr_un address;
    if (!pipe_address(name, &address)) return INVALID_HANDLE_VALUE;
    mkdir(PIPE_DIRECTORY, 0777);
    unlink(address.sun_path);
    int listener = socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC, 0);
    if (listener < 0) return INVALID_HANDLE_VALUE;
    if (bind(listener, (struct sockaddr *)&address, sizeof address) < 0 || listen(listener, 16) < 0)
    {
        int error = errno;
        close(listener);
        errno = error;
        return INVALID_HANDLE_VALUE;
    }
    struct handle *h = new_handle(listener, -1);
    strcpy(h->path, address.sun_path);
    return h;
}

BOOL ConnectNamedPipe(HANDLE pipe, void *overlapped)
{
    struct handle *h = pipe;
    /* As on Windows, an instance takes no other client before DisconnectNamedPipe. */
    if (h->connection >= 0)
    {
        errno = EISCONN;
        return 0;
    }
    /* No retry on EINTR: Mono interrupts a blocking call so that the thread can end. */
    int connection = accept4(h->listener, NULL, NULL, SOCK_CLOEXEC);
    if (connection < 0) return 0;
    h->connection = connection;
    return 1;
}

BOOL DisconnectNamedPipe(HANDLE pipe)
{
    struct handle *h = pipe;
    if (h->connection < 0)
    {
        errno = ENOTCONN;
        return 0;
    }
    close(h->connection);
    h->connection = -1;
    return 1;
}

HANDLE CreateFile(const char *name, DWORD desiredAccess, DWORD shareMode, void *securityAttributes, DWORD creationDisposition, DWORD flagsAndAttributes, HANDLE templateFile)
{
    struct sockaddr_un address;
    if (!pipe_address(name, &address)) return INVALID_HANDLE_VALUE;
    int connection = socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC, 0);
    if (connection < 0) return INVALID_HANDLE_VALUE;
    if (connect(connection, (struct sockaddr *)&address, sizeof address) < 0)
    {
        int error = errno;
        close(connection);
        errno = error;
        return INVALID_HANDLE_VALUE;
    }
    return new_handle(-1, connection);
}

/* One message a call; the end of the connection is a failure, as a broken pipe is on Windows. */
BOOL ReadFile(HANDLE file, void *buffer, DWORD count, DWORD *read, void *overlapped)
{
    struct handle *h = file;
    ssize_t n = recv(h->connection, buffer, count, 0);
    if (n == 0) errno = EPIPE;
    if (n <= 0) return 0;
    *read = n;
    return 1;
}

BOOL WriteFile(HANDLE file, const void *buffer, DWORD count, DWORD *written, void *overlapped)
{
    struct handle *h = file;
    ssize_t n = send(h->connection, buffer, count, MSG_NOSIGNAL);
    if (n < 0) return 0;
    *written = n;
    return 1;
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return 0;
}

/* ---- Advapi32.dll ---- */

BOOL OpenProcessToken(HANDLE process, DWORD desiredAccess, HANDLE *token)
{
    *token = new_handle(-1, -1);
    return 1;
}

BOOL LookupPrivilegeValue(const char *systemName, const char *name, int luid[2])
{
    luid[0] = 19;
    luid[1] = 0;
    return 1;
}

BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAllPrivileges, void *newState, DWORD bufferLength, void *previousState, DWORD *returnLength)
{
    *returnLength = 0;
    return 1;
}

struct process_information
{
    HANDLE process;
    HANDLE thread;
    DWORD processId;
    DWORD threadId;
};

/* Splits the command line at spaces outside double quotes into argv from argv[1] on, and gives
   the arguments to run: a .exe runs through mono. */
static char **split_command_line(const char *commandLine, char *copy, char **argv)
{
    int argc = 1;
    char *out = copy;
    for (const char *in = commandLine; *in;)
    {
        while (*in == ' ') in++;
        if (!*in) break;
        argv[argc++] = out;
        int quoted = 0;
        for (; *in && (quoted || *in != ' '); in++)
        {
            if (*in == '"') quoted = !quoted;
            else *out++ = *in;
        }
        *out++ = 0;
    }
    size_t length = argc > 1 ? strlen(argv[1]) : 0;
    if (length > 4 && strcasecmp(argv[1] + length - 4, ".exe") == 0)
    {
        argv[0] = "mono";
        return argv;
    }
    return argv + 1;
}

BOOL CreateProcessAsUser(HANDLE token, const char *applicationName, const char *commandLine, void *processAttributes, void *threadAttributes, BOOL inheritHandles, DWORD creationFlags, void *environment, const char *currentDirectory, void *startupInfo, struct process_information *information)
{
    char *copy = malloc(strlen(commandLine) + 1);
    char **argv = calloc(strlen(commandLine) + 3, sizeof(char *));
    char **run = split_command_line(commandLine, copy, argv);
    int error = ENOENT;
    int report[2];
    if (run[0] != NULL && pipe2(report, O_CLOEXEC) == 0)
    {
        /* The started program is a grandchild, so that no zombie stays; it reports a failed
           exec through the pipe, which closes by itself on a successful one. */
        pid_t child = fork();
        if (child == 0)
        {
            if (fork() == 0)
            {
                setsid();
                /* Handles are not inherited, as bInheritHandles is FALSE in every call. */
                close_range(3, ~0U, CLOSE_RANGE_CLOEXEC);
                execvp(run[0], run);
                error = errno;
                if (write(report[1], &error, sizeof error) < 0) _exit(126);
                _exit(127);
            }
            _exit(0);
        }
        close(report[1]);
        waitpid(child, NULL, 0);
        if (read(report[0], &error, sizeof error) <= 0) error = 0;
        close(report[0]);
    }
    free(argv);
    free(copy);
    if (error != 0)
    {
        write_log("CreateProcessAsUser %s: %s", commandLine, strerror(error));
        errno = error;
        return 0;
    }
    information->process = new_handle(-1, -1);
    information->thread = new_handle(-1, -1);
    return 1;
}

/* ---- User32.dll ---- */

BOOL ExitWindowsEx(DWORD flags, DWORD reason)
{
    write_log("ExitWindowsEx flags 0x%x reason 0x%x", flags, reason);
    return 1;
}

/* ---- Wtsapi32.dll ---- */

struct session_info
{
    DWORD sessionId;
    char *winStationName;
    int state;
};

BOOL WTSEnumerateSessions(HANDLE server, DWORD reserved, DWORD version, struct session_info **sessionInfo, DWORD *count)
{
    *sessionInfo = calloc(1, sizeof **sessionInfo);
    (*sessionInfo)->winStationName = "Console";
    *count = 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

BOOL WTSSendMessage(HANDLE server, DWORD sessionId, const char *title, DWORD titleLength, const char *message, DWORD messageLength, DWORD style, DWORD timeout, DWORD *response, BOOL wait)
{
    write_log("WTSSendMessage session %u: %.*s: %.*s", sessionId, (int)titleLength, title, (int)messageLength, message);
    *response = 32001; /* IDASYNC */
    return 1;
}

BOOL WTSQueryUserToken(DWORD sessionId, HANDLE *token)
{
    if (sessionId != 0)
    {
        errno = EINVAL;
        return 0;
    }
    *token = new_handle(-1, -1);
    return 1;
}

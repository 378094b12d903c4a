/*
 * STAND-IN for the Windows parts the ObmeZa service calls natively: advapi32 (service control
 * manager), tunnel.dll (WireGuardTunnelService) and wireguard.dll (adapter configuration).
 * It is not the real Windows host. Built with gcc on every non-Windows build of the service as
 * libadvapi32.so, libtunnel.so and libwireguard.so and placed beside the service binary.
 *
 * State lives in a folder ($OBMEZA_HOST_STUB_DIR, default /tmp/obmeza-host-stub):
 *   services/<name>      the binary path (command line) of a created service
 *   services/<name>.pid  the process started for it
 *   adapters/<name>      written by WireGuardTunnelService: "<pid> <configuration path>"; the adapter
 *                        is up while that process lives
 * A started service is a real child process; it counts as running while that process lives and is
 * stopped with SIGTERM. No traffic flows, so counters and handshake stay 0. Windows error numbers
 * are handed back through errno.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_EXISTS 1073

#define SERVICE_STOPPED 1
#define SERVICE_STOP_PENDING 3
#define SERVICE_RUNNING 4

typedef uint16_t wchar16;

typedef struct {
    uint32_t type, state, accepted, exit_code, specific_exit_code, check_point, wait_hint;
} service_status;

typedef struct {
    uint32_t type, start_type, error_control;
    wchar16 *binary_path, *load_order_group;
    uint32_t tag_id;
    wchar16 *dependencies, *start_name, *display_name;
} query_service_config;

typedef struct {
    int is_manager;
    char name[256];
} handle;

static void state_path(char *out, size_t size, const char *kind, const char *name, const char *suffix)
{
    const char *root = getenv("OBMEZA_HOST_STUB_DIR");
    if (root == NULL || root[0] == '\0')
        root = "/tmp/obmeza-host-stub";
    char dir[PATH_MAX];
    snprintf(dir, sizeof dir, "%s", root);
    mkdir(dir, 0755);
    snprintf(dir, sizeof dir, "%s/%s", root, kind);
    mkdir(dir, 0755);
    snprintf(out, size, "%s/%s%s", dir, name, suffix);
}

static void to_utf8(const wchar16 *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in != NULL && *in != 0 && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c <= 0xDBFF && in[1] >= 0xDC00 && in[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

static int read_text(const char *path, char *out, size_t size)
{
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return 0;
    size_t n = fread(out, 1, size - 1, f);
    out[n] = '\0';
    fclose(f);
    return 1;
}

static int write_text(const char *path, const char *text)
{
    FILE *f = fopen(path, "w");
    if (f == NULL)
        return 0;
    fputs(text, f);
    fclose(f);
    return 1;
}

static int fail(int error)
{
    errno = error;
    return 0;
}

/* ---------- advapi32: service control manager ---------- */

static int service_exists(const char *name)
{
    char path[PATH_MAX];
    state_path(path, sizeof path, "services", name, "");
    return access(path, F_OK) == 0;
}

/* A process that ended but was not reaped yet no longer runs. */
static int process_alive(pid_t pid)
{
    char stat_path[64], stat[512];
    if (pid <= 0 || kill(pid, 0) != 0)
        return 0;
    snprintf(stat_path, sizeof stat_path, "/proc/%d/stat", (int)pid);
    if (read_text(stat_path, stat, sizeof stat)) {
        char *end = strrchr(stat, ')');
        if (end != NULL && (end[2] == 'Z' || end[2] == 'X'))
            return 0;
    }
    return 1;
}

static pid_t service_pid(const char *name)
{
    char path[PATH_MAX], text[32];
    state_path(path, sizeof path, "services", name, ".pid");
    if (!read_text(path, text, sizeof text))
        return 0;
    pid_t pid = (pid_t)atol(text);
    return process_alive(pid) ? pid : 0;
}

void *OpenSCManagerW(const wchar16 *machine, const wchar16 *database, uint32_t access_mask)
{
    (void)machine; (void)database; (void)access_mask;
    handle *h = calloc(1, sizeof *h);
    h->is_manager = 1;
    return h;
}

void *OpenServiceW(void *manager, const wchar16 *name, uint32_t access_mask)
{
    (void)access_mask;
    if (manager == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    handle *h = calloc(1, sizeof *h);
    to_utf8(name, h->name, sizeof h->name);
    if (strchr(h->name, '/') != NULL || !service_exists(h->name)) {
        free(h);
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return h;
}

void *CreateServiceW(void *manager, const wchar16 *name, const wchar16 *display_name, uint32_t access_mask,
    uint32_t type, uint32_t start_type, uint32_t error_control, const wchar16 *binary_path,
    const wchar16 *load_order_group, uint32_t *tag_id, const wchar16 *dependencies,
    const wchar16 *start_name, const wchar16 *password)
{
    (void)display_name; (void)access_mask; (void)type; (void)start_type; (void)error_control;
    (void)load_order_group; (void)tag_id; (void)dependencies; (void)start_name; (void)password;
    if (manager == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    handle *h = calloc(1, sizeof *h);
    char command[4096], path[PATH_MAX];
    to_utf8(name, h->name, sizeof h->name);
    to_utf8(binary_path, command, sizeof command);
    if (service_exists(h->name)) {
        free(h);
        errno = ERROR_SERVICE_EXISTS;
        return NULL;
    }
    state_path(path, sizeof path, "services", h->name, "");
    write_text(path, command);
    return h;
}

int ChangeServiceConfig2W(void *service, uint32_t level, void *info)
{
    (void)level; (void)info;
    return service != NULL ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* Splits a Windows command line: "quoted parts" and plain words. */
static int split_command(char *command, char **argv, int max)
{
    int argc = 0;
    char *p = command;
    while (*p != '\0' && argc < max - 1) {
        while (*p == ' ')
            p++;
        if (*p == '\0')
            break;
        if (*p == '"') {
            argv[argc++] = ++p;
            while (*p != '\0' && *p != '"')
                p++;
        } else {
            argv[argc++] = p;
            while (*p != '\0' && *p != ' ')
                p++;
        }
        if (*p != '\0')
            *p++ = '\0';
    }
    argv[argc] = NULL;
    return argc;
}

int StartServiceW(void *service, uint32_t argc, const wchar16 **argv)
{
    (void)argc; (void)argv;
    handle *h = service;
    char path[PATH_MAX], command[4096], pid_text[32];
    char *args[64];
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (service_pid(h->name) != 0)
        return fail(ERROR_SERVICE_ALREADY_RUNNING);
    state_path(path, sizeof path, "services", h->name, "");
    if (!read_text(path, command, sizeof command))
        return fail(ERROR_SERVICE_DOES_NOT_EXIST);
    if (split_command(command, args, 64) == 0)
        return fail(ERROR_FILE_NOT_FOUND);
    if (access(args[0], X_OK) != 0)
        return fail(ERROR_FILE_NOT_FOUND);

    /* The service process is a grandchild, so it never stays behind as this process's zombie. */
    int report[2];
    if (pipe(report) != 0)
        return 0;
    pid_t child = fork();
    if (child == 0) {
        pid_t grandchild = fork();
        if (grandchild == 0) {
            close(report[0]);
            close(report[1]);
            setsid();
            execv(args[0], args);
            _exit(127);
        }
        write(report[1], &grandchild, sizeof grandchild);
        _exit(0);
    }
    close(report[1]);
    pid_t started = 0;
    if (child > 0) {
        read(report[0], &started, sizeof started);
        waitpid(child, NULL, 0);
    }
    close(report[0]);
    if (started <= 0)
        return 0;
    state_path(path, sizeof path, "services", h->name, ".stopping");
    unlink(path);
    snprintf(pid_text, sizeof pid_text, "%d", (int)started);
    state_path(path, sizeof path, "services", h->name, ".pid");
    write_text(path, pid_text);
    return 1;
}

static void fill_status(const char *name, service_status *status)
{
    char path[PATH_MAX];
    memset(status, 0, sizeof *status);
    status->type = 0x10;
    pid_t pid = service_pid(name);
    state_path(path, sizeof path, "services", name, ".stopping");
    if (pid == 0)
        status->state = SERVICE_STOPPED;
    else
        status->state = access(path, F_OK) == 0 ? SERVICE_STOP_PENDING : SERVICE_RUNNING;
}

int ControlService(void *service, uint32_t control, service_status *status)
{
    handle *h = service;
    char path[PATH_MAX];
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    pid_t pid = service_pid(h->name);
    if (control == 1) {
        if (pid == 0)
            return fail(ERROR_SERVICE_NOT_ACTIVE);
        state_path(path, sizeof path, "services", h->name, ".stopping");
        write_text(path, "");
        kill(pid, SIGTERM);
    }
    fill_status(h->name, status);
    return 1;
}

int QueryServiceStatus(void *service, service_status *status)
{
    handle *h = service;
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    fill_status(h->name, status);
    return 1;
}

int QueryServiceConfigW(void *service, query_service_config *config, uint32_t size, uint32_t *needed)
{
    handle *h = service;
    char path[PATH_MAX], command[4096];
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    state_path(path, sizeof path, "services", h->name, "");
    if (!read_text(path, command, sizeof command))
        return fail(ERROR_SERVICE_DOES_NOT_EXIST);
    /* ASCII is enough here: the stored command line was written from this service's own paths. */
    size_t length = strlen(command);
    *needed = (uint32_t)(sizeof *config + (length + 1) * sizeof(wchar16));
    if (config == NULL || size < *needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memset(config, 0, sizeof *config);
    config->type = 0x10;
    config->start_type = 3;
    config->error_control = 1;
    config->binary_path = (wchar16 *)(config + 1);
    for (size_t i = 0; i <= length; i++)
        config->binary_path[i] = (unsigned char)command[i];
    return 1;
}

int DeleteService(void *service)
{
    handle *h = service;
    char path[PATH_MAX];
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    state_path(path, sizeof path, "services", h->name, "");
    unlink(path);
    state_path(path, sizeof path, "services", h->name, ".pid");
    unlink(path);
    state_path(path, sizeof path, "services", h->name, ".stopping");
    unlink(path);
    return 1;
}

int CloseServiceHandle(void *h)
{
    free(h);
    return 1;
}

/* ---------- tunnel.dll ---------- */

static volatile sig_atomic_t tunnel_stop;

static void on_terminate(int signal_number)
{
    (void)signal_number;
    tunnel_stop = 1;
}

/* The adapter is named after the configuration file, as ELS-<name>.conf gives ELS-<name>. */
static void adapter_name(const char *config_path, char *out, size_t size)
{
    const char *base = strrchr(config_path, '/');
    snprintf(out, size, "%s", base != NULL ? base + 1 : config_path);
    char *dot = strrchr(out, '.');
    if (dot != NULL)
        *dot = '\0';
}

unsigned char WireGuardTunnelService(const wchar16 *config_file)
{
    char config[PATH_MAX], name[256], marker[PATH_MAX], text[PATH_MAX + 32];
    to_utf8(config_file, config, sizeof config);
    if (access(config, R_OK) != 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    adapter_name(config, name, sizeof name);
    state_path(marker, sizeof marker, "adapters", name, "");
    signal(SIGTERM, on_terminate);
    snprintf(text, sizeof text, "%d %s", (int)getpid(), config);
    write_text(marker, text);
    /* Polled rather than pause(): the signal may reach another thread of the calling process. */
    while (!tunnel_stop)
        usleep(100000);
    unlink(marker);
    return 1;
}

/* ---------- wireguard.dll ---------- */

/* The configuration path of an adapter whose tunnel process still runs, else 0. */
static int adapter_config(const char *name, char *config, size_t size)
{
    char marker[PATH_MAX], text[PATH_MAX + 32];
    state_path(marker, sizeof marker, "adapters", name, "");
    if (strchr(name, '/') != NULL || !read_text(marker, text, sizeof text))
        return 0;
    char *space = strchr(text, ' ');
    if (space == NULL || !process_alive((pid_t)atol(text)))
        return 0;
    snprintf(config, size, "%s", space + 1);
    return 1;
}

void *WireGuardOpenAdapter(const wchar16 *name)
{
    handle *h = calloc(1, sizeof *h);
    char config[PATH_MAX];
    to_utf8(name, h->name, sizeof h->name);
    if (!adapter_config(h->name, config, sizeof config)) {
        free(h);
        errno = ERROR_FILE_NOT_FOUND;
        return NULL;
    }
    return h;
}

void WireGuardCloseAdapter(void *adapter)
{
    free(adapter);
}

/*
 * Answers the configuration buffer with the real peer count and AllowedIPs counts of the
 * tunnel's runtime file: an 80-byte interface record (peer count at 72), per peer a 136-byte
 * record (AllowedIPs count at 128) followed by 24 bytes per AllowedIPs entry; everything else 0.
 */
int WireGuardGetConfiguration(void *adapter, unsigned char *buffer, uint32_t *bytes)
{
    handle *h = adapter;
    char config[PATH_MAX], line[4096];
    uint32_t allowed[256];
    uint32_t peers = 0;
    if (h == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (!adapter_config(h->name, config, sizeof config))
        return fail(ERROR_FILE_NOT_FOUND);
    FILE *f = fopen(config, "r");
    if (f == NULL)
        return fail(ERROR_FILE_NOT_FOUND);
    while (fgets(line, sizeof line, f) != NULL) {
        if (strncasecmp(line, "[Peer]", 6) == 0 && peers < 256) {
            allowed[peers++] = 0;
        } else if (peers > 0 && strncasecmp(line, "AllowedIPs", 10) == 0) {
            for (char *p = strchr(line, '='); p != NULL; p = strchr(p + 1, ','))
                allowed[peers - 1]++;
        }
    }
    fclose(f);

    uint32_t required = 80;
    for (uint32_t i = 0; i < peers; i++)
        required += 136 + 24 * allowed[i];
    if (*bytes < required) {
        *bytes = required;
        return fail(ERROR_MORE_DATA);
    }
    memset(buffer, 0, required);
    memcpy(buffer + 72, &peers, sizeof peers);
    unsigned char *peer = buffer + 80;
    for (uint32_t i = 0; i < peers; i++) {
        memcpy(peer + 128, &allowed[i], sizeof allowed[i]);
        peer += 136 + 24 * allowed[i];
    }
    *bytes = required;
    return 1;
}

/*
 * Stand-in for the Windows hid.dll, setupapi.dll and kernel32.dll functions that HIDImports and
 * HPTimer import. It is not Windows' HID stack: a device stand-in (stubs/timeclock_device.py)
 * publishes itself as a Unix socket named VVVV_PPPP.sock (its vendor and product id in hex) in the
 * folder HID_DEVICE_DIR (default /tmp/hid-devices). CreateFile gives every handle a channel of
 * its own: a raw pseudo-terminal whose master goes to the device over that socket and whose slave
 * is opened through Mono, so FileStream reads the device's reports from it.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/object.h>

#define MAX_DEVICES 16
#define MAX_HANDLES 256

typedef struct { int cbSize; unsigned char guid[16]; int flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int size; unsigned short vendor, product, version; } HIDD_ATTRIBUTES;
typedef struct { int count; char paths[MAX_DEVICES][256]; } DEVICE_LIST;

static char handle_paths[MAX_HANDLES][256];
static pthread_mutex_t handle_lock = PTHREAD_MUTEX_INITIALIZER;

static const char *device_dir(void)
{
    const char *dir = getenv("HID_DEVICE_DIR");
    return dir && *dir ? dir : "/tmp/hid-devices";
}

/* The vendor and product id that a device path's file name publishes. */
static int parse_ids(const char *path, unsigned *vendor, unsigned *product)
{
    const char *name = strrchr(path, '/');
    return sscanf(name ? name + 1 : path, "%4x_%4x.sock", vendor, product) == 2;
}

void HidD_GetHidGuid(unsigned char *guid)
{
    static const unsigned char hid_guid[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                                0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(guid, hid_guid, 16);
}

void *SetupDiGetClassDevs(void *guid, const char *enumerator, void *parent, unsigned flags)
{
    DEVICE_LIST *list = calloc(1, sizeof *list);
    DIR *dir = opendir(device_dir());
    struct dirent *entry;
    unsigned vendor, product;
    while (dir && (entry = readdir(dir)) && list->count < MAX_DEVICES)
        if (parse_ids(entry->d_name, &vendor, &product))
            snprintf(list->paths[list->count++], 256, "%s/%s", device_dir(), entry->d_name);
    if (dir)
        closedir(dir);
    return list;
}

int SetupDiEnumDeviceInterfaces(DEVICE_LIST *list, void *info, void *guid, unsigned index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (unsigned)list->count)
        return 0;
    data->reserved = index;
    return 1;
}

/* Like Windows, a call without a large enough buffer only tells the size it needs and fails. */
int SetupDiGetDeviceInterfaceDetail(DEVICE_LIST *list, SP_DEVICE_INTERFACE_DATA *data, char *detail, unsigned size, unsigned *required, void *info)
{
    const char *path = list->paths[data->reserved];
    unsigned need = 4 + strlen(path) + 1;
    if (required)
        *required = need;
    if (!detail || size < need)
        return 0;
    strcpy(detail + 4, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVICE_LIST *list)
{
    free(list);
    return 1;
}

/* Opens path through Mono's own System.IO.MonoIO.Open(string, ...), so FileStream accepts the handle. */
static intptr_t mono_open(const char *path)
{
    MonoClass *monoio = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    MonoMethod *method, *open = NULL;
    void *iter = NULL;
    while ((method = mono_class_get_methods(monoio, &iter)))
    {
        MonoMethodSignature *sig = mono_method_signature(method);
        void *params = NULL;
        if (strcmp(mono_method_get_name(method), "Open") == 0 && mono_signature_get_param_count(sig) == 6 &&
            mono_type_get_type(mono_signature_get_params(sig, &params)) == MONO_TYPE_STRING)
            open = method;
    }
    int mode = 3, access = 3, share = 3, options = 0, error = 0; /* Open, ReadWrite, ReadWrite, None */
    void *args[] = { mono_string_new(mono_domain_get(), path), &mode, &access, &share, &options, &error };
    MonoObject *exc = NULL;
    MonoObject *result = open ? mono_runtime_invoke(open, NULL, args, &exc) : NULL;
    return result && !exc && error == 0 ? *(intptr_t *)mono_object_unbox(result) : -1;
}

/* Sends fd to the device over its socket, with one byte of payload. */
static int send_fd(int sock, int fd)
{
    char byte = 0, control[CMSG_SPACE(sizeof(int))];
    struct iovec iov = { &byte, 1 };
    struct msghdr msg = { 0 };
    msg.msg_iov = &iov;
    msg.msg_iovlen = 1;
    msg.msg_control = control;
    msg.msg_controllen = sizeof control;
    struct cmsghdr *cmsg = CMSG_FIRSTHDR(&msg);
    cmsg->cmsg_level = SOL_SOCKET;
    cmsg->cmsg_type = SCM_RIGHTS;
    cmsg->cmsg_len = CMSG_LEN(sizeof(int));
    memcpy(CMSG_DATA(cmsg), &fd, sizeof(int));
    return sendmsg(sock, &msg, 0) == 1;
}

intptr_t CreateFile(const char *path, unsigned access, unsigned share, void *security, unsigned mode, unsigned flags, void *template_file)
{
    struct sockaddr_un addr = { AF_UNIX };
    struct termios raw;
    intptr_t handle = -1;
    int master = -1, slave = -1, sock = socket(AF_UNIX, SOCK_STREAM, 0);
    snprintf(addr.sun_path, sizeof addr.sun_path, "%s", path);
    if (sock >= 0 && connect(sock, (struct sockaddr *)&addr, sizeof addr) == 0 &&
        (master = posix_openpt(O_RDWR | O_NOCTTY)) >= 0 && grantpt(master) == 0 && unlockpt(master) == 0 &&
        (slave = open(ptsname(master), O_RDWR | O_NOCTTY)) >= 0 && tcgetattr(slave, &raw) == 0)
    {
        cfmakeraw(&raw);
        /* The slave stays open here until Mono has opened it too, so the device never reads EIO from a new channel. */
        if (tcsetattr(slave, TCSANOW, &raw) == 0 && send_fd(sock, master))
            handle = mono_open(ptsname(master));
    }
    if (handle >= 0 && handle < MAX_HANDLES)
    {
        pthread_mutex_lock(&handle_lock);
        snprintf(handle_paths[handle], 256, "%s", path);
        pthread_mutex_unlock(&handle_lock);
    }
    if (slave >= 0)
        close(slave);
    if (master >= 0)
        close(master);
    if (sock >= 0)
        close(sock);
    return handle;
}

/* Fails once the device behind the handle is no longer published, as for an unplugged device. */
int HidD_GetAttributes(intptr_t handle, HIDD_ATTRIBUTES *attributes)
{
    char path[256] = "";
    unsigned vendor, product;
    if (handle < 0 || handle >= MAX_HANDLES)
        return 0;
    pthread_mutex_lock(&handle_lock);
    memcpy(path, handle_paths[handle], sizeof path);
    pthread_mutex_unlock(&handle_lock);
    if (!parse_ids(path, &vendor, &product) || access(path, F_OK) != 0)
        return 0;
    attributes->vendor = vendor;
    attributes->product = product;
    attributes->version = 0;
    return 1;
}

int HidD_SetOutputReport(intptr_t handle, const void *report, unsigned length)
{
    return write(handle, report, length) == (ssize_t)length;
}

int HidD_SetNumInputBuffers(intptr_t handle, unsigned count)
{
    return 1;
}

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

/*
 * Stand-in for Windows' kernel32, user32, hid and setupapi, and for the USB HID device behind
 * them, which these machines lack. Mono maps the DLL names to this library through
 * stubs/mono/dllmap.config. Only the entry points that the project's imports call are here, with
 * the layouts Mono marshals them in on Linux (strings as UTF-8, BOOL as int). After a failure
 * errno holds the Windows error code, which is what Mono's GetLastWin32Error reads.
 *
 * STUB_HID_DEVICE names a file describing ONE simulated device (no file, no device):
 *     kind=nxp                  nxp or nordic
 *     vid=0x2000                application vendor and product ids
 *     pid=0x5000
 *     bootloader_vid=0x2001     NXP's bootloader ids
 *     bootloader_pid=0x5001
 *     refuse=0xAC               a Nordic command (report byte 2) the device refuses, if any
 * The image the device flashes is written beside it, to the same name with ".flashed" added.
 * STUB_MESSAGE_LOG names a file to which PostMessage appends "<message> <lParam>" lines.
 */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <errno.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_INVALID_USER_BUFFER 1784

#define STATUS_PENDING 0x103
#define STATUS_CANCELLED 0xC0000120
#define STATUS_DEVICE_NOT_CONNECTED 0xC000009D
#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA 0xC0110001
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INVALID_HANDLE_VALUE ((intptr_t)-1)

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; intptr_t hEvent; } OVERLAPPED;
typedef struct { int32_t cbSize; GUID InterfaceClassGuid; int32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { int32_t cbSize; GUID ClassGuid; int32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { int32_t cbSize; char DevicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA;
typedef struct { int32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct
{
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    uint16_t Reserved[17], Counts[10];
} HIDP_CAPS;

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

enum { KIND_NONE, KIND_NXP, KIND_NORDIC };
enum { IFACE_APP, IFACE_BOOTLOADER };

/* The application interface, and NXP's bootloader interface. */
static const HIDP_CAPS iface_caps[2] = {
    { 0x0001, 0xFFFF, 65, 65, 0, { 0 }, { 0 } },
    { 0x0001, 0xFF00, 17, 517, 0, { 0 }, { 0 } },
};

static struct
{
    int loaded;
    char path[4096];
    int kind;
    uint16_t vid[2], pid[2];
    unsigned char refuse; /* Nordic's refused command, 0 for none */
    int mode;            /* the interface present now */
    unsigned generation; /* goes up each time the device re-enumerates */
    unsigned char *flash;
    size_t flash_len, flash_cap;
    uint32_t length, crc; /* the image the device was told of */
    unsigned char reply[65];
    int has_reply;
} dev;

enum { H_FREE, H_EVENT, H_DEVICE, H_DEVINFO };
#define MAX_HANDLES 4096
#define HANDLE_BASE 0x5A000000

static struct handle
{
    int type;
    int signaled;               /* event */
    int iface;                  /* device, and a device info set's one interface */
    unsigned generation;        /* device */
    int count;                  /* device info set */
    OVERLAPPED *pending;        /* device: a read waiting for a reply */
    unsigned char *pending_buf;
    size_t pending_len;
} handles[MAX_HANDLES];

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static intptr_t new_handle(int type)
{
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (handles[i].type == H_FREE)
        {
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].type = type;
            return HANDLE_BASE + i;
        }
    }
    return 0;
}

static struct handle *get_handle(intptr_t h, int type)
{
    intptr_t i = h - HANDLE_BASE;
    if (i < 0 || i >= MAX_HANDLES || handles[i].type == H_FREE || (type != H_FREE && handles[i].type != type))
        return NULL;
    return &handles[i];
}

static void signal_event(intptr_t h)
{
    struct handle *e = get_handle(h, H_EVENT);
    if (e)
        e->signaled = 1;
}

static void complete(OVERLAPPED *ov, uintptr_t status, size_t transferred)
{
    if (!ov)
        return;
    ov->Internal = status;
    ov->InternalHigh = transferred;
    signal_event(ov->hEvent);
}

/* Ends the read waiting on this handle, if there is one, with this status. */
static void end_pending(struct handle *h, uintptr_t status)
{
    if (h->pending)
        complete(h->pending, status, 0);
    h->pending = NULL;
}

static uint32_t le32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static uint32_t crc32(const unsigned char *data, size_t len)
{
    uint32_t crc = 0xFFFFFFFF;
    for (size_t i = 0; i < len; i++)
    {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc >> 1) ^ (0xEDB88320 & -(crc & 1));
    }
    return ~crc;
}

static void load_device(void)
{
    const char *path = getenv("STUB_HID_DEVICE");
    if (!path)
        path = "";
    if (dev.loaded && strcmp(path, dev.path) == 0)
        return;

    free(dev.flash);
    memset(&dev, 0, sizeof dev);
    dev.loaded = 1;
    snprintf(dev.path, sizeof dev.path, "%s", path);

    FILE *f = *path ? fopen(path, "r") : NULL;
    if (!f)
        return;
    char line[256], key[64], value[128];
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, " %63[^= \t] = %127s", key, value) != 2)
            continue;
        uint16_t number = (uint16_t)strtoul(value, NULL, 0);
        if (!strcasecmp(key, "kind"))
            dev.kind = !strcasecmp(value, "nxp") ? KIND_NXP : !strcasecmp(value, "nordic") ? KIND_NORDIC : KIND_NONE;
        else if (!strcasecmp(key, "vid"))
            dev.vid[IFACE_APP] = number;
        else if (!strcasecmp(key, "pid"))
            dev.pid[IFACE_APP] = number;
        else if (!strcasecmp(key, "bootloader_vid"))
            dev.vid[IFACE_BOOTLOADER] = number;
        else if (!strcasecmp(key, "bootloader_pid"))
            dev.pid[IFACE_BOOTLOADER] = number;
        else if (!strcasecmp(key, "refuse"))
            dev.refuse = (unsigned char)number;
    }
    fclose(f);
}

static const char *iface_path(int iface)
{
    static char path[2][128];
    snprintf(path[iface], sizeof path[iface], "\\\\?\\hid#vid_%04x&pid_%04x#%s",
             dev.vid[iface], dev.pid[iface], iface == IFACE_APP ? "app" : "bootloader");
    return path[iface];
}

/* A device handle whose interface is still there; errno says why not. */
static struct handle *get_device(intptr_t h)
{
    struct handle *d = get_handle(h, H_DEVICE);
    if (!d)
        errno = ERROR_INVALID_HANDLE;
    else if (dev.kind == KIND_NONE || d->iface != dev.mode || d->generation != dev.generation)
    {
        errno = ERROR_DEVICE_NOT_CONNECTED;
        d = NULL;
    }
    return d;
}

/* The device re-enumerates as the other interface; reads waiting on the old one fail. */
static void switch_mode(int mode)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (handles[i].type == H_DEVICE)
            end_pending(&handles[i], STATUS_DEVICE_NOT_CONNECTED);
    dev.mode = mode;
    dev.generation++;
    dev.has_reply = 0;
}

static void flash_put(size_t offset, const unsigned char *data, size_t size)
{
    if (offset + size > dev.flash_cap)
    {
        size_t cap = (offset + size) * 2;
        dev.flash = realloc(dev.flash, cap);
        dev.flash_cap = cap;
    }
    if (offset > dev.flash_len)
        memset(dev.flash + dev.flash_len, 0, offset - dev.flash_len);
    memcpy(dev.flash + offset, data, size);
    if (offset + size > dev.flash_len)
        dev.flash_len = offset + size;
}

static int image_crc_ok(void)
{
    return dev.flash_len >= dev.length && crc32(dev.flash, dev.length) == dev.crc;
}

static void save_flash(size_t len)
{
    char name[4200];
    snprintf(name, sizeof name, "%s.flashed", dev.path);
    FILE *f = fopen(name, "wb");
    if (!f)
        return;
    fwrite(dev.flash, 1, len < dev.flash_len ? len : dev.flash_len, f);
    fclose(f);
}

static void set_reply(const unsigned char *report, unsigned char status, unsigned char error)
{
    memset(dev.reply, 0, sizeof dev.reply);
    dev.reply[1] = report[1];
    dev.reply[2] = report[2];
    dev.reply[5] = status;
    dev.reply[6] = error;
    dev.has_reply = 1;
}

/* Nordic's acknowledgement is [5] 0xEC and [6] 0xAC; a refusal is neither. */
static void acknowledge(const unsigned char *report, int ok)
{
    set_reply(report, ok ? 0xEC : 0x00, ok ? 0xAC : 0x01);
}

/* One output report, as the device's firmware would take it: [1] is the command. */
static void device_command(const unsigned char *r, size_t n)
{
    dev.has_reply = 0;
    if (dev.kind == KIND_NXP && dev.mode == IFACE_APP)
    {
        if (r[1] == 0xA1)
            set_reply(r, 0x00, 0x00);
        else if (r[1] == 0xA0)
        {
            dev.length = le32(r + 9);
            dev.crc = le32(r + 13);
        }
        else if (r[1] == 0xAB)
            switch_mode(IFACE_BOOTLOADER);
        else
            set_reply(r, 0x00, 0xFF);
    }
    else if (dev.kind == KIND_NXP)
    {
        size_t size = r[3] + 256 * r[4];
        switch (r[1])
        {
        case 0xA1:
            set_reply(r, 0x01, 0x00);
            break;
        case 0xA2:
            dev.flash_len = 0;
            set_reply(r, 0x01, 0x00);
            break;
        case 0xA3:
            if (size > n - 5)
            {
                set_reply(r, 0x01, 0x01);
                break;
            }
            flash_put(dev.flash_len, r + 5, size);
            set_reply(r, 0x01, 0x00);
            break;
        case 0xA4:
            set_reply(r, 0x01, image_crc_ok() ? 0x00 : 0x01);
            break;
        case 0xA5:
            set_reply(r, 0x01, dev.flash_len >= dev.length ? 0x00 : 0x01);
            break;
        case 0xAB:
            save_flash(dev.flash_len);
            switch_mode(IFACE_APP);
            break;
        default:
            set_reply(r, 0x01, 0xFF);
        }
    }
    else
    {
        if (r[1] == 0x40 && dev.refuse && r[2] == dev.refuse)
            acknowledge(r, 0);
        else if (r[1] == 0xA1)
            set_reply(r, 0x00, 0x00);
        else if (r[1] == 0x40 && r[2] == 0xAB)
        {
            dev.flash_len = 0;
            acknowledge(r, 1);
        }
        else if (r[1] == 0x40 && r[2] == 0xAA)
        {
            unsigned index = r[6] << 8 | r[7];
            if (index == 0)
            {
                dev.length = le32(r + 16);
                dev.crc = le32(r + 20);
            }
            else
                flash_put((size_t)(index - 1) * 16, r + 8, 16);
            acknowledge(r, 1);
        }
        else if (r[1] == 0x40 && r[2] == 0xAC)
        {
            int ok = image_crc_ok();
            if (ok)
                save_flash(dev.length);
            acknowledge(r, ok);
        }
        else
            set_reply(r, 0x00, 0xFF);
    }
}

static size_t take_reply(unsigned char *buf, size_t len)
{
    size_t n = iface_caps[dev.mode].InputReportByteLength;
    memset(buf, 0, len);
    memcpy(buf, dev.reply, n < len ? n : len);
    dev.has_reply = 0;
    return n;
}

/* kernel32 */

uint32_t GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, uint32_t size, const char *file)
{
    const char *value = def ? def : "";
    char path[4096], line[4096], found[4096];
    snprintf(path, sizeof path, "%s", file ? file : "");
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';

    FILE *f = fopen(path, "r");
    if (f && section && key)
    {
        int in_section = 0;
        while (fgets(line, sizeof line, f))
        {
            char *s = line, *end;
            while (*s == ' ' || *s == '\t')
                s++;
            s[strcspn(s, "\r\n")] = 0;
            if (*s == '[')
            {
                if ((end = strchr(s, ']')))
                {
                    *end = 0;
                    in_section = !strcasecmp(s + 1, section);
                }
                continue;
            }
            char *eq = strchr(s, '=');
            if (!in_section || *s == ';' || !eq)
                continue;
            for (end = eq; end > s && (end[-1] == ' ' || end[-1] == '\t'); end--)
                ;
            *end = 0;
            if (strcasecmp(s, key))
                continue;
            for (s = eq + 1; *s == ' ' || *s == '\t'; s++)
                ;
            for (end = s + strlen(s); end > s && (end[-1] == ' ' || end[-1] == '\t'); end--)
                ;
            *end = 0;
            snprintf(found, sizeof found, "%s", s);
            value = found;
            break;
        }
    }
    if (f)
        fclose(f);

    if (size == 0)
        return 0;
    size_t n = strlen(value);
    if (n > size - 1)
        n = size - 1;
    memcpy(ret, value, n);
    ret[n] = 0;
    return (uint32_t)n;
}

BOOL FreeConsole(void)
{
    return TRUE;
}

BOOL AllocConsole(void)
{
    return TRUE;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, intptr_t templ)
{
    pthread_mutex_lock(&lock);
    load_device();
    intptr_t h = 0;
    if (dev.kind != KIND_NONE && name && strcmp(name, iface_path(dev.mode)) == 0)
    {
        h = new_handle(H_DEVICE);
        if (h)
        {
            get_handle(h, H_DEVICE)->iface = dev.mode;
            get_handle(h, H_DEVICE)->generation = dev.generation;
        }
    }
    pthread_mutex_unlock(&lock);
    if (!h)
    {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    return h;
}

BOOL WriteFile(intptr_t h, const unsigned char *buf, uint32_t len, uint32_t *written, OVERLAPPED *ov)
{
    pthread_mutex_lock(&lock);
    struct handle *d = get_device(h);
    int error = errno;
    if (d && len != iface_caps[d->iface].OutputReportByteLength)
    {
        d = NULL;
        error = ERROR_INVALID_PARAMETER;
    }
    if (d)
    {
        device_command(buf, len);
        complete(ov, 0, len);
        if (written)
            *written = len;
        /* A read already waiting gets the reply at once. */
        for (int i = 0; i < MAX_HANDLES && dev.has_reply; i++)
        {
            struct handle *r = &handles[i];
            if (r->type == H_DEVICE && r->pending && r->iface == dev.mode && r->generation == dev.generation)
            {
                complete(r->pending, 0, take_reply(r->pending_buf, r->pending_len));
                r->pending = NULL;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    errno = error;
    return d != NULL;
}

BOOL ReadFile(intptr_t h, unsigned char *buf, uint32_t len, uint32_t *read, OVERLAPPED *ov)
{
    pthread_mutex_lock(&lock);
    struct handle *d = get_device(h);
    int error = errno;
    BOOL done = FALSE;
    if (d && (len < iface_caps[d->iface].InputReportByteLength || !ov))
        error = ERROR_INVALID_PARAMETER;
    else if (d && dev.has_reply)
    {
        size_t n = take_reply(buf, len);
        complete(ov, 0, n);
        if (read)
            *read = (uint32_t)n;
        done = TRUE;
    }
    else if (d)
    {
        struct handle *e = get_handle(ov->hEvent, H_EVENT);
        if (e)
            e->signaled = 0;
        ov->Internal = STATUS_PENDING;
        d->pending = ov;
        d->pending_buf = buf;
        d->pending_len = len;
        error = ERROR_IO_PENDING;
    }
    pthread_mutex_unlock(&lock);
    errno = error;
    return done;
}

intptr_t CreateEvent(void *security, BOOL manual_reset, BOOL initial_state, const char *name)
{
    pthread_mutex_lock(&lock);
    intptr_t h = new_handle(H_EVENT);
    if (h)
        get_handle(h, H_EVENT)->signaled = initial_state;
    pthread_mutex_unlock(&lock);
    return h;
}

uint32_t WaitForSingleObject(intptr_t h, int32_t milliseconds)
{
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;)
    {
        pthread_mutex_lock(&lock);
        struct handle *e = get_handle(h, H_EVENT);
        int signaled = e ? e->signaled : -1;
        pthread_mutex_unlock(&lock);
        if (signaled < 0)
        {
            errno = ERROR_INVALID_HANDLE;
            return WAIT_FAILED;
        }
        if (signaled)
            return WAIT_OBJECT_0;
        clock_gettime(CLOCK_MONOTONIC, &now);
        long elapsed = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
        if (milliseconds >= 0 && elapsed >= milliseconds)
            return WAIT_TIMEOUT;
        usleep(1000);
    }
}

BOOL GetOverlappedResult(intptr_t h, OVERLAPPED *ov, uint32_t *transferred, BOOL wait)
{
    if (ov->Internal == STATUS_PENDING && wait)
        WaitForSingleObject(ov->hEvent, -1);
    pthread_mutex_lock(&lock);
    uintptr_t status = ov->Internal;
    *transferred = (uint32_t)ov->InternalHigh;
    pthread_mutex_unlock(&lock);
    if (status == 0)
        return TRUE;
    errno = status == STATUS_PENDING ? ERROR_IO_INCOMPLETE
          : status == STATUS_CANCELLED ? ERROR_OPERATION_ABORTED : ERROR_DEVICE_NOT_CONNECTED;
    return FALSE;
}

BOOL CancelIo(intptr_t h)
{
    pthread_mutex_lock(&lock);
    struct handle *d = get_handle(h, H_DEVICE);
    if (d)
        end_pending(d, STATUS_CANCELLED);
    pthread_mutex_unlock(&lock);
    if (!d)
        errno = ERROR_INVALID_HANDLE;
    return d != NULL;
}

BOOL CloseHandle(intptr_t h)
{
    pthread_mutex_lock(&lock);
    struct handle *any = get_handle(h, H_FREE);
    if (any)
    {
        end_pending(any, STATUS_CANCELLED);
        any->type = H_FREE;
    }
    pthread_mutex_unlock(&lock);
    if (!any)
        errno = ERROR_INVALID_HANDLE;
    return any != NULL;
}

/* user32 */

uint32_t RegisterWindowMessage(const char *name)
{
    static char *names[256];
    uint32_t id = 0;
    if (!name || !*name)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 256 && !id; i++)
    {
        if (!names[i])
            names[i] = strdup(name);
        if (!strcasecmp(names[i], name))
            id = 0xC000 + i;
    }
    pthread_mutex_unlock(&lock);
    return id;
}

BOOL PostMessage(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    const char *log = getenv("STUB_MESSAGE_LOG");
    if (log && *log)
    {
        pthread_mutex_lock(&lock);
        FILE *f = fopen(log, "a");
        if (f)
        {
            fprintf(f, "%u %ld\n", msg, (long)lparam);
            fclose(f);
        }
        pthread_mutex_unlock(&lock);
    }
    return TRUE;
}

/* hid */

void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

BOOL HidD_GetAttributes(intptr_t h, HIDD_ATTRIBUTES *attributes)
{
    pthread_mutex_lock(&lock);
    struct handle *d = get_device(h);
    int error = errno;
    if (d)
    {
        attributes->VendorID = dev.vid[d->iface];
        attributes->ProductID = dev.pid[d->iface];
        attributes->VersionNumber = 0x0100;
    }
    pthread_mutex_unlock(&lock);
    errno = error;
    return d != NULL;
}

BOOL HidD_GetPreparsedData(intptr_t h, HIDP_CAPS **preparsed)
{
    pthread_mutex_lock(&lock);
    struct handle *d = get_device(h);
    int error = errno;
    if (d)
    {
        *preparsed = malloc(sizeof(HIDP_CAPS));
        **preparsed = iface_caps[d->iface];
    }
    pthread_mutex_unlock(&lock);
    errno = error;
    return d != NULL;
}

BOOL HidD_FreePreparsedData(HIDP_CAPS *preparsed)
{
    free(preparsed);
    return TRUE;
}

uint32_t HidP_GetCaps(const HIDP_CAPS *preparsed, HIDP_CAPS *caps)
{
    if (!preparsed)
        return HIDP_STATUS_INVALID_PREPARSED_DATA;
    *caps = *preparsed;
    return HIDP_STATUS_SUCCESS;
}

/* Neither device has a feature report. */
BOOL HidD_SetFeature(intptr_t h, const unsigned char *buf, uint32_t len)
{
    pthread_mutex_lock(&lock);
    struct handle *d = get_device(h);
    int error = d ? ERROR_INVALID_FUNCTION : errno;
    pthread_mutex_unlock(&lock);
    errno = error;
    return FALSE;
}

/* setupapi: a device information set holds the one interface present when it was made. */

intptr_t SetupDiGetClassDevs(const GUID *guid, const char *enumerator, intptr_t parent, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    load_device();
    intptr_t h = new_handle(H_DEVINFO);
    if (h)
    {
        get_handle(h, H_DEVINFO)->count = dev.kind != KIND_NONE;
        get_handle(h, H_DEVINFO)->iface = dev.mode;
    }
    pthread_mutex_unlock(&lock);
    return h ? h : INVALID_HANDLE_VALUE;
}

BOOL SetupDiEnumDeviceInterfaces(intptr_t set, void *devinfo, const GUID *guid, int32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    pthread_mutex_lock(&lock);
    struct handle *s = get_handle(set, H_DEVINFO);
    int error = !s ? ERROR_INVALID_HANDLE
              : !data || data->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA) ? ERROR_INVALID_USER_BUFFER
              : index < 0 || index >= s->count ? ERROR_NO_MORE_ITEMS : 0;
    if (!error)
    {
        data->InterfaceClassGuid = hid_guid;
        data->Flags = 1; /* SPINT_ACTIVE */
        data->Reserved = (uintptr_t)s->iface + 1;
    }
    pthread_mutex_unlock(&lock);
    errno = error;
    return !error;
}

BOOL SetupDiGetDeviceInterfaceDetail(intptr_t set, const SP_DEVICE_INTERFACE_DATA *data, SP_DEVICE_INTERFACE_DETAIL_DATA *detail, uint32_t size, uint32_t *required, SP_DEVINFO_DATA *devinfo)
{
    pthread_mutex_lock(&lock);
    struct handle *s = get_handle(set, H_DEVINFO);
    int error = !s || !data || data->Reserved == 0 ? ERROR_INVALID_PARAMETER : 0;
    if (!error)
    {
        int iface = (int)data->Reserved - 1;
        const char *path = iface_path(iface);
        uint32_t need = (uint32_t)(offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA, DevicePath) + strlen(path) + 1);
        if (required)
            *required = need;
        if (!detail || size < need)
            error = ERROR_INSUFFICIENT_BUFFER;
        else if (detail->cbSize < 5 || (devinfo && devinfo->cbSize != sizeof(SP_DEVINFO_DATA)))
            error = ERROR_INVALID_USER_BUFFER;
        else
        {
            strcpy(detail->DevicePath, path);
            if (devinfo)
            {
                devinfo->ClassGuid = hid_guid;
                devinfo->DevInst = iface + 1;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    errno = error;
    return !error;
}

BOOL SetupDiDestroyDeviceInfoList(intptr_t set)
{
    return CloseHandle(set);
}

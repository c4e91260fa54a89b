/*
 * Stand-in for Windows' HID stack (setupapi.dll, hid.dll, kernel32.dll) and for the USB signal
 * generator behind it, so that Teldenex runs under Mono on Linux with no device attached. It is
 * not a driver: it exports the calls that HIDImports declares, lists the devices named in the
 * environment variable HIDSTUB_DEVICES (hex vendor:product pairs, comma separated), and behind
 * CreateFile runs a stand-in generator on the master side of a pseudo-terminal, in its own
 * thread. HidStub_Unplug pulls the device out.
 */
#define _GNU_SOURCE
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>
#include <fcntl.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/object.h>

#define REPORT_LENGTH 9
#define MAX_DEVICES 16
/* A handle closed while Mono's read waits on it stays open until the read ends, so such a link
   ends only when it is unplugged or the process exits. */
#define MAX_OPEN 64
#define PATH_FORMAT "\\\\?\\hid#vid_%04hx&pid_%04hx#%u"

/* Windows' structs as Mono marshals HIDImports' declarations (strings are UTF-8 here). */
typedef struct {
    int32_t cbSize;
    uint8_t InterfaceClassGuid[16];
    int32_t Flags;
    uintptr_t Reserved;
} InterfaceData;

typedef struct {
    uint32_t cbSize;
    char DevicePath[256];
} InterfaceDetail;

typedef struct {
    int32_t Size;
    uint16_t VendorID, ProductID, VersionNumber;
} HiddAttributes;

/* What set reports change and the save report keeps. */
typedef struct {
    int32_t frequency, dwell, start, stop, step;
    uint8_t rfOn, intOsc, power, attenuator;
} Params;

/* One open handle and the pseudo-terminal behind it. */
typedef struct {
    int inUse;
    volatile int unplugged;
    intptr_t handle;
    uint16_t vendor, product;
    int master;
} Link;

static const uint8_t sHidGuid[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                      0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
static int sDeviceSet;
static uint16_t sVendors[MAX_DEVICES], sProducts[MAX_DEVICES];
static unsigned sCount;
static Link sLinks[MAX_OPEN];
static pthread_mutex_t sLock = PTHREAD_MUTEX_INITIALIZER;

/* The generator's own state, kept across handles until it is unplugged. */
static const int32_t sSerialNumber = 40213;
static const int32_t sMinFrequency = 250;
static const int32_t sMaxFrequency = 44000;
static const uint8_t sMaxPower = 7;
static Params sParams = { 10000, 100, 10000, 20000, 100, 0, 1, 5, 0 };
static Params sSaved = { 10000, 100, 10000, 20000, 100, 0, 1, 5, 0 };
static uint8_t sSweep;

void HidD_GetHidGuid(uint8_t *guid) {
    memcpy(guid, sHidGuid, sizeof sHidGuid);
}

/* Reads the attached devices anew at each enumeration. */
void *SetupDiGetClassDevs(const uint8_t *guid, const char *enumerator, void *parent, uint32_t flags) {
    const char *list = getenv("HIDSTUB_DEVICES");
    int used = 0;
    sCount = 0;
    while (list && sCount < MAX_DEVICES &&
           sscanf(list, " %hx:%hx%n", &sVendors[sCount], &sProducts[sCount], &used) == 2) {
        sCount++;
        list += used;
        list = *list == ',' ? list + 1 : NULL;
    }
    return &sDeviceSet;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const uint8_t *guid, uint32_t index, InterfaceData *data) {
    if (index >= sCount)
        return 0;
    memcpy(data->InterfaceClassGuid, guid, 16);
    data->Reserved = index;
    return 1;
}

/* The first call, with no buffer, gives the size; the second fills in the path. */
int SetupDiGetDeviceInterfaceDetail(void *set, InterfaceData *data, InterfaceDetail *detail, uint32_t size,
                                    uint32_t *required, void *info) {
    unsigned index = (unsigned)data->Reserved;
    char path[64];
    uint32_t need = sizeof(uint32_t) + snprintf(path, sizeof path, PATH_FORMAT, sVendors[index], sProducts[index], index) + 1;
    if (required)
        *required = need;
    if (!detail || size < need)
        return 0;
    strcpy(detail->DevicePath, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set) {
    return 1;
}

int HidD_GetAttributes(intptr_t handle, HiddAttributes *attributes) {
    int found = 0;
    pthread_mutex_lock(&sLock);
    for (int i = 0; i < MAX_OPEN && !found; i++) {
        if (sLinks[i].inUse && sLinks[i].handle == handle) {
            attributes->VendorID = sLinks[i].vendor;
            attributes->ProductID = sLinks[i].product;
            attributes->VersionNumber = 0x0100;
            found = 1;
        }
    }
    pthread_mutex_unlock(&sLock);
    return found;
}

static void PutDword(uint8_t *report, int32_t value) {
    report[2] = 4;
    for (int i = 0; i < 4; i++)
        report[3 + i] = (uint8_t)((uint32_t)value >> (8 * i));
}

/* Answers one report from the library: a get is answered with the value, a set with a status. */
static void Answer(int master, const uint8_t *in) {
    uint8_t out[REPORT_LENGTH] = { 0 };
    uint8_t id = in[1] & 0x7F;
    int32_t value = (int32_t)(in[3] | in[4] << 8 | in[5] << 16 | (uint32_t)in[6] << 24);

    pthread_mutex_lock(&sLock);
    out[1] = id;
    if (in[1] & 0x80) {
        switch (id) {
            case 0x04: sParams.frequency = value; break;
            case 0x05: sParams.dwell = value; break;
            case 0x06: sParams.start = value; break;
            case 0x07: sParams.stop = value; break;
            case 0x08: sParams.step = value; break;
            case 0x09: sSweep = in[3] & 0x07; break;
            case 0x0A: sParams.rfOn = in[3] != 0; break;
            case 0x0B: sParams.attenuator = in[3]; break;
            case 0x0D: sParams.power = in[3]; break;
            case 0x23: sParams.intOsc = in[3] != 0; break;
            case 0x0C:
                if (in[2] == 3 && memcmp(in + 3, "BU1", 3) == 0)
                    sSaved = sParams;
                break;
        }
        out[1] = 0x0E;
        PutDword(out, sParams.frequency);
        out[2] = 6;
        out[7] = 0x80 | (memcmp(&sParams, &sSaved, sizeof sParams) ? 0x40 : 0) | (sParams.rfOn ? 0x08 : 0) | sSweep;
        out[8] = sParams.power;
    } else {
        switch (id) {
            case 0x04: PutDword(out, sParams.frequency); break;
            case 0x05: PutDword(out, sParams.dwell); break;
            case 0x06: PutDword(out, sParams.start); break;
            case 0x07: PutDword(out, sParams.stop); break;
            case 0x08: PutDword(out, sParams.step); break;
            case 0x1F: PutDword(out, sSerialNumber); break;
            case 0x20: PutDword(out, sMinFrequency); break;
            case 0x21: PutDword(out, sMaxFrequency); break;
            case 0x0A: out[2] = 1; out[3] = sParams.rfOn; break;
            case 0x23: out[2] = 1; out[3] = sParams.intOsc; break;
            case 0x1B: out[2] = 1; out[3] = sMaxPower; break;
            default: out[1] = 0; break;
        }
    }
    pthread_mutex_unlock(&sLock);
    if (out[1] != 0 && write(master, out, REPORT_LENGTH) != REPORT_LENGTH)
        perror("hidstub: write");
}

/* The generator's side of one link; it ends when the library closes its handle or on unplug. */
static void *Generate(void *arg) {
    Link *link = arg;
    uint8_t in[REPORT_LENGTH];
    int got = 0;
    while (!link->unplugged) {
        struct pollfd wait = { link->master, POLLIN, 0 };
        if (poll(&wait, 1, 50) <= 0)
            continue;
        ssize_t n = read(link->master, in + got, REPORT_LENGTH - got);
        if (n <= 0)
            break;
        got += n;
        if (got == REPORT_LENGTH) {
            Answer(link->master, in);
            got = 0;
        }
    }
    close(link->master);
    pthread_mutex_lock(&sLock);
    link->inUse = 0;
    pthread_mutex_unlock(&sLock);
    return NULL;
}

/* Mono's FileStream takes only a handle from Mono's own file layer, so the slave is opened there. */
static intptr_t MonoOpen(const char *path, int32_t mode, int32_t access, int32_t share, int32_t options) {
    static MonoMethod *open;
    if (!open) {
        MonoMethodDesc *desc = mono_method_desc_new("System.IO.MonoIO:Open(string,System.IO.FileMode,"
            "System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
        open = mono_method_desc_search_in_class(desc, mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
        mono_method_desc_free(desc);
    }
    int32_t error = 0;
    MonoObject *exception = NULL;
    void *args[] = { mono_string_new(mono_domain_get(), path), &mode, &access, &share, &options, &error };
    MonoObject *handle = mono_runtime_invoke(open, NULL, args, &exception);
    return exception || error ? -1 : *(intptr_t *)mono_object_unbox(handle);
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                    uint32_t flags, void *template) {
    uint16_t vendor, product;
    unsigned index;
    struct termios raw;
    Link *link = NULL;

    if (sscanf(name, PATH_FORMAT, &vendor, &product, &index) != 3)
        return -1;
    int master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master) || tcgetattr(master, &raw)) {
        if (master >= 0)
            close(master);
        return -1;
    }
    /* Every byte passes unchanged, and each read gets a whole report. */
    cfmakeraw(&raw);
    raw.c_cc[VMIN] = REPORT_LENGTH;
    raw.c_cc[VTIME] = 0;
    tcsetattr(master, TCSANOW, &raw);
    intptr_t handle = MonoOpen(ptsname(master), disposition, access, share, flags & 0x40000000);

    pthread_mutex_lock(&sLock);
    for (int i = 0; i < MAX_OPEN; i++) {
        /* A handle that Mono gives out again was closed, whatever its link still holds. */
        if (sLinks[i].handle == handle)
            sLinks[i].handle = -1;
        if (!sLinks[i].inUse && !link && handle != -1) {
            link = &sLinks[i];
            *link = (Link){ 1, 0, handle, vendor, product, master };
        }
    }
    pthread_mutex_unlock(&sLock);
    pthread_t thread;
    if (!link || pthread_create(&thread, NULL, Generate, link)) {
        close(master);
        return -1;
    }
    pthread_detach(thread);
    return handle;
}

/* Pulls the cable: every link closes, so the library's pending read fails, and the generator
   loses what was not saved. */
void HidStub_Unplug(void) {
    int open = 1;
    for (int i = 0; i < MAX_OPEN; i++)
        sLinks[i].unplugged = 1;
    while (open) {
        usleep(10000);
        open = 0;
        pthread_mutex_lock(&sLock);
        for (int i = 0; i < MAX_OPEN; i++)
            open |= sLinks[i].inUse;
        pthread_mutex_unlock(&sLock);
    }
    pthread_mutex_lock(&sLock);
    sParams = sSaved;
    sSweep = 0;
    pthread_mutex_unlock(&sLock);
}

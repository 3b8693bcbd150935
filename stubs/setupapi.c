/* Stand-in for Windows' setupapi.dll, built as libsetupapi.so for Mono outside Windows.
 * It is not the device manager: it serves the devices of a table file, named by SETUPAPI_DEVICES
 * (devices.txt in the working folder when unset), read once in a process. One device a line:
 * class GUID, state (started or disabled), then hardware IDs separated by commas, or - for none.
 * Lines starting with # are comments. State changes last for the process, not written back.
 * Each function sets errno last to the Win32 error code (0 on success), which Mono hands to
 * Marshal.GetLastWin32Error(). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define CR_SUCCESS 0
#define CR_INVALID_DEVNODE 5
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400
#define CM_PROB_DISABLED 0x16
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    uint32_t cbSize;
    GUID classGuid;
    uint32_t devInst;
    void *reserved;
} SP_DEVINFO_DATA;

typedef struct {
    uint32_t cbSize, InstallFunction, StateChange, Scope, HwProfile;
} SP_PROPCHANGE_PARAMS;

typedef struct {
    GUID classGuid;
    int started;
    char *ids; /* comma-separated, NULL when the device has none */
} Device;

typedef struct {
    uint32_t *stateChange; /* kept by SetupDiSetClassInstallParams, one per device */
} DeviceSet;

static Device *devices;
static uint32_t deviceCount;
static int loaded;

static int parse_guid(const char *s, GUID *g)
{
    unsigned int b[8];
    if (sscanf(s, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &g->Data1, &g->Data2, &g->Data3,
               &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11)
        return 0;
    for (int i = 0; i < 8; i++) g->Data4[i] = (uint8_t)b[i];
    return 1;
}

static int load_devices(void)
{
    if (loaded) return 1;
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *f = fopen(path ? path : "devices.txt", "r");
    if (!f) return 0;
    char line[4096];
    while (fgets(line, sizeof line, f)) {
        char *guid = strtok(line, " \t\r\n"), *state = strtok(NULL, " \t\r\n");
        char *ids = strtok(NULL, " \t\r\n");
        Device d;
        if (!guid || guid[0] == '#' || !state || !ids || !parse_guid(guid, &d.classGuid)) continue;
        d.started = strcmp(state, "started") == 0;
        d.ids = strcmp(ids, "-") == 0 ? NULL : strdup(ids);
        devices = realloc(devices, (deviceCount + 1) * sizeof(Device));
        devices[deviceCount++] = d;
    }
    fclose(f);
    loaded = 1;
    return 1;
}

/* devInst is the device's index plus one, so that 0 names no device. */
static Device *device_of(const SP_DEVINFO_DATA *data)
{
    if (!data || data->devInst == 0 || data->devInst > deviceCount) return NULL;
    return &devices[data->devInst - 1];
}

static int valid_set(void *set)
{
    return set && set != INVALID_HANDLE_VALUE;
}

void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent,
                           uint32_t flags)
{
    (void)classGuid; (void)enumerator; (void)parent; (void)flags;
    if (!load_devices()) {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    DeviceSet *set = malloc(sizeof *set);
    set->stateChange = calloc(deviceCount + 1, sizeof(uint32_t));
    errno = 0;
    return set;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if (!valid_set(set)) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (index >= deviceCount) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    data->cbSize = sizeof *data;
    data->classGuid = devices[index].classGuid;
    data->devInst = index + 1;
    errno = 0;
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(void *set, const SP_DEVINFO_DATA *data, uint32_t property,
                                      uint32_t *regType, uint8_t *buffer, uint32_t bufferSize,
                                      uint32_t *requiredSize)
{
    Device *d = device_of(data);
    if (!valid_set(set) || !d) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (property != SPDRP_HARDWAREID || !d->ids) {
        if (requiredSize) *requiredSize = 0;
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    /* UTF-16LE multi-string: commas become NULs, and one more NUL ends the list. */
    uint32_t chars = (uint32_t)strlen(d->ids) + 2, size = chars * 2;
    if (requiredSize) *requiredSize = size;
    if (regType) *regType = REG_MULTI_SZ;
    if (!buffer || bufferSize < size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    for (uint32_t i = 0; i < chars; i++) {
        char c = i < chars - 2 ? d->ids[i] : 0;
        buffer[2 * i] = (uint8_t)(c == ',' ? 0 : c);
        buffer[2 * i + 1] = 0;
    }
    errno = 0;
    return 1;
}

int CM_Get_DevNode_Status(int *status, int *problem, uint32_t devInst, int flags)
{
    (void)flags;
    if (devInst == 0 || devInst > deviceCount) { errno = 0; return CR_INVALID_DEVNODE; }
    Device *d = &devices[devInst - 1];
    *status = d->started ? DN_STARTED : DN_HAS_PROBLEM;
    *problem = d->started ? 0 : CM_PROB_DISABLED;
    errno = 0;
    return CR_SUCCESS;
}

int SetupDiSetClassInstallParams(void *set, const SP_DEVINFO_DATA *data,
                                 const SP_PROPCHANGE_PARAMS *params, uint32_t paramsSize)
{
    Device *d = device_of(data);
    if (!valid_set(set) || !d || !params || paramsSize < sizeof *params
        || params->InstallFunction != DIF_PROPERTYCHANGE) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    ((DeviceSet *)set)->stateChange[data->devInst] = params->StateChange;
    errno = 0;
    return 1;
}

int SetupDiChangeState(void *set, const SP_DEVINFO_DATA *data)
{
    Device *d = device_of(data);
    if (!valid_set(set) || !d) { errno = ERROR_INVALID_PARAMETER; return 0; }
    uint32_t change = ((DeviceSet *)set)->stateChange[data->devInst];
    if (change != DICS_ENABLE && change != DICS_DISABLE) { errno = ERROR_INVALID_PARAMETER; return 0; }
    d->started = change == DICS_ENABLE;
    char id[512];
    snprintf(id, sizeof id, "%s", d->ids ? d->ids : "-");
    id[strcspn(id, ",")] = 0;
    fprintf(stderr, "setupapi: %s %s\n", id, d->started ? "enabled" : "disabled");
    errno = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    if (!valid_set(set)) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(((DeviceSet *)set)->stateChange);
    free(set);
    errno = 0;
    return 1;
}

/*
 * Stand-in for Windows' SetupAPI and the devices behind it, so that MobileBroadbandFix runs
 * under Mono, which loads this library (libsetupapi.so) for "setupapi.dll". It holds only the
 * seven functions that Program.cs imports.
 *
 * The devices are read from the text file named by the environment variable SETUPAPI_DEVICES,
 * one a line, '#' starting a comment line:
 *   class-GUID status-flags(hex) problem-number hardware-ID...
 * A line that starts with "absent " is a device that was connected before and is not present now:
 * it has no devnode status, can't change state, and a set asked for with DIGCF_PRESENT leaves it out.
 * A state change is written back to that file and reported on standard error.
 * Mono hands errno to Marshal.GetLastWin32Error, so each function sets errno to its Win32 error
 * code, 0 on success, as the last thing it does.
 */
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
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVINST 13
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define DIGCF_PRESENT 0x2
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400
#define DN_PRIVATE_PROBLEM 0x8000
#define CM_PROB_DISABLED 22
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct
{
    uint32_t cbSize, InstallFunction;
    uint32_t StateChange, Scope, HwProfile;
} SP_PROPCHANGE_PARAMS;

/* One line of the file: a device, or a comment or blank line kept as it is. */
typedef struct
{
    char *text;
    int isDevice, absent;
    uint32_t devInst;
    char guidText[64];
    GUID classGuid;
    unsigned status, problem;
    char *ids;
    SP_PROPCHANGE_PARAMS params;
    int hasParams;
} Line;

typedef struct { Line *lines; int count, presentOnly; } DeviceSet;

static int setLastError(int result, int error)
{
    errno = error;
    return result;
}

static void release(DeviceSet *set)
{
    for (int i = 0; i < set->count; i++)
        free(set->lines[i].text);
    free(set->lines);
    free(set);
}

static DeviceSet *load(void)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
        return NULL;
    DeviceSet *set = calloc(1, sizeof *set);
    char *text = NULL;
    size_t size = 0;
    uint32_t devices = 0;
    while (getline(&text, &size, file) >= 0)
    {
        text[strcspn(text, "\r\n")] = 0;
        set->lines = realloc(set->lines, (set->count + 1) * sizeof *set->lines);
        Line *line = memset(&set->lines[set->count++], 0, sizeof *line);
        line->text = strdup(text);
        int skip = 0, idsAt = 0;
        sscanf(text, " absent %n", &skip);
        line->absent = skip > 0;
        GUID *g = &line->classGuid;
        line->isDevice = text[strspn(text, " \t")] != '#'
            && sscanf(text + skip, " %63s %x %u %n", line->guidText, &line->status, &line->problem, &idsAt) == 3
            && sscanf(line->guidText, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx",
                   &g->Data1, &g->Data2, &g->Data3, &g->Data4[0], &g->Data4[1], &g->Data4[2],
                   &g->Data4[3], &g->Data4[4], &g->Data4[5], &g->Data4[6], &g->Data4[7]) == 11;
        line->ids = line->text + skip + idsAt; /* the blank before %n skips the blanks before the IDs */
        line->devInst = line->isDevice ? ++devices : 0;
    }
    free(text);
    fclose(file);
    return set;
}

static int save(DeviceSet *set)
{
    FILE *file = fopen(getenv("SETUPAPI_DEVICES"), "w");
    if (!file)
        return 0;
    for (int i = 0; i < set->count; i++)
    {
        Line *line = &set->lines[i];
        if (line->isDevice)
            fprintf(file, "%s%s 0x%x %u %s\n", line->absent ? "absent " : "", line->guidText, line->status, line->problem, line->ids);
        else
            fprintf(file, "%s\n", line->text);
    }
    return fclose(file) == 0;
}

/* The device with this devInst (1 for the first device of the file), or NULL. */
static Line *device(DeviceSet *set, uint32_t devInst)
{
    for (int i = 0; set && i < set->count; i++)
        if (set->lines[i].isDevice && set->lines[i].devInst == devInst)
            return &set->lines[i];
    return NULL;
}

/* The device at this index of the set, or NULL; a set of present devices leaves out absent ones. */
static Line *member(DeviceSet *set, uint32_t index)
{
    for (int i = 0; i < set->count; i++)
        if (set->lines[i].isDevice && !(set->presentOnly && set->lines[i].absent) && index-- == 0)
            return &set->lines[i];
    return NULL;
}

static DeviceSet *handle(void *deviceInfoSet)
{
    return deviceInfoSet == INVALID_HANDLE_VALUE ? NULL : deviceInfoSet;
}

void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    DeviceSet *set = load();
    if (set)
        set->presentOnly = (flags & DIGCF_PRESENT) != 0;
    errno = set ? 0 : ERROR_FILE_NOT_FOUND;
    return set ? set : INVALID_HANDLE_VALUE;
}

int SetupDiEnumDeviceInfo(void *deviceInfoSet, uint32_t memberIndex, SP_DEVINFO_DATA *deviceInfoData)
{
    DeviceSet *set = handle(deviceInfoSet);
    if (!set)
        return setLastError(0, ERROR_INVALID_HANDLE);
    Line *line = member(set, memberIndex);
    if (!line)
        return setLastError(0, ERROR_NO_MORE_ITEMS);
    deviceInfoData->cbSize = sizeof *deviceInfoData;
    deviceInfoData->ClassGuid = line->classGuid;
    deviceInfoData->DevInst = line->devInst;
    deviceInfoData->Reserved = 0;
    return setLastError(1, 0);
}

/* The hardware IDs as REG_MULTI_SZ in UTF-16; sizes are in bytes. */
int SetupDiGetDeviceRegistryPropertyW(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData, uint32_t property,
    uint32_t *propertyRegDataType, uint8_t *propertyBuffer, uint32_t propertyBufferSize, uint32_t *requiredSize)
{
    DeviceSet *set = handle(deviceInfoSet);
    if (!set)
        return setLastError(0, ERROR_INVALID_HANDLE);
    Line *line = device(set, deviceInfoData->DevInst);
    if (!line)
        return setLastError(0, ERROR_INVALID_PARAMETER);
    const char *ids = line->ids;
    if (property != SPDRP_HARDWAREID || !*ids)
        return setLastError(0, ERROR_INVALID_DATA);

    /* Each character, and each run of blanks, gives one UTF-16 unit; the list ends in one more. */
    uint16_t wide[strlen(ids) + 2];
    uint32_t n = 0;
    while (*ids)
    {
        size_t length = strcspn(ids, " \t");
        for (size_t k = 0; k < length; k++)
            wide[n++] = (unsigned char)ids[k];
        wide[n++] = 0;
        ids += length;
        ids += strspn(ids, " \t");
    }
    wide[n++] = 0;

    if (propertyRegDataType)
        *propertyRegDataType = REG_MULTI_SZ;
    if (requiredSize)
        *requiredSize = n * sizeof *wide;
    if (!propertyBuffer || propertyBufferSize < n * sizeof *wide)
        return setLastError(0, ERROR_INSUFFICIENT_BUFFER);
    memcpy(propertyBuffer, wide, n * sizeof *wide);
    return setLastError(1, 0);
}

int CM_Get_DevNode_Status(uint32_t *status, uint32_t *problemNumber, uint32_t devInst, uint32_t flags)
{
    DeviceSet *set = load();
    Line *line = device(set, devInst);
    if (line && line->absent)
        line = NULL;
    if (line)
    {
        *status = line->status;
        *problemNumber = line->problem;
    }
    if (set)
        release(set);
    return setLastError(line ? CR_SUCCESS : CR_NO_SUCH_DEVINST, 0);
}

int SetupDiSetClassInstallParams(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData,
    SP_PROPCHANGE_PARAMS *classInstallParams, uint32_t classInstallParamsSize)
{
    DeviceSet *set = handle(deviceInfoSet);
    if (!set)
        return setLastError(0, ERROR_INVALID_HANDLE);
    Line *line = device(set, deviceInfoData->DevInst);
    if (!line || classInstallParamsSize != sizeof *classInstallParams
        || classInstallParams->InstallFunction != DIF_PROPERTYCHANGE)
        return setLastError(0, ERROR_INVALID_PARAMETER);
    line->params = *classInstallParams;
    line->hasParams = 1;
    return setLastError(1, 0);
}

int SetupDiChangeState(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData)
{
    DeviceSet *set = handle(deviceInfoSet);
    if (!set)
        return setLastError(0, ERROR_INVALID_HANDLE);
    Line *line = device(set, deviceInfoData->DevInst);
    if (!line || !line->hasParams)
        return setLastError(0, ERROR_INVALID_PARAMETER);
    if (line->absent)
        return setLastError(0, ERROR_NO_SUCH_DEVINST);
    if (line->params.StateChange == DICS_DISABLE)
    {
        line->status = (line->status & ~DN_STARTED) | DN_HAS_PROBLEM;
        line->problem = CM_PROB_DISABLED;
    }
    else if (line->params.StateChange == DICS_ENABLE)
    {
        line->status = (line->status | DN_STARTED) & ~(DN_HAS_PROBLEM | DN_PRIVATE_PROBLEM);
        line->problem = 0;
    }
    else
        return setLastError(0, ERROR_INVALID_PARAMETER);
    fprintf(stderr, "setupapi stand-in: %s %.*s\n", line->params.StateChange == DICS_DISABLE ? "disable" : "enable",
        (int)strcspn(line->ids, " \t"), line->ids);
    int saved = save(set);
    return setLastError(saved, saved ? 0 : ERROR_FILE_NOT_FOUND);
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    DeviceSet *set = handle(deviceInfoSet);
    if (!set)
        return setLastError(0, ERROR_INVALID_HANDLE);
    release(set);
    return setLastError(1, 0);
}

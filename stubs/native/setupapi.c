/* Stand-in for the Windows setupapi.dll, as called through P/Invoke by Win32Helper
 * (DeviceDriversScanner reads device hardware and compatible IDs). The present devices are
 * those of the machine file that the WMI stand-in answers from (WMI_MACHINE_FILE): each
 * Win32_PnPSignedDriver instance is one device whose hardware ID list is its HardWareID and
 * whose compatible ID list is its CompatID, installed (install state 0). Without the variable
 * the machine has no devices. The file is read again by each SetupDiGetClassDevs call.
 * The last Windows error is left in errno, where kernel32.c's GetLastError reads it. */

#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TRUE 1
#define FALSE 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_DATA 13
#define SPDRP_HARDWAREID 0x01
#define SPDRP_COMPATIBLEIDS 0x02
#define SPDRP_INSTALL_STATE 0x22
#define REG_DWORD 4
#define REG_MULTI_SZ 7
#define MAX_DEVICES 256
#define MAX_ID 512

typedef struct
{
    uint32_t cbSize;
    uint8_t classGuid[16];
    uint32_t devInst;
    void *reserved;
} SP_DEVINFO_DATA;

static char hardwareIds[MAX_DEVICES][MAX_ID];
static char compatibleIds[MAX_DEVICES][MAX_ID];
static unsigned int deviceCount;

/* The caller keeps one set at a time and destroys it before the next, so the handle is a plain
 * nonzero value and the set lives in the arrays above. */
#define DEVICE_SET ((void *)(intptr_t)1)

/* Copies the text of <Property Name="name" ...>text</Property> inside [start, end) into out,
 * with the XML entities the file may use decoded; out is "" when the property is absent. */
static void read_property(const char *start, const char *end, const char *name, char *out)
{
    char key[64];
    snprintf(key, sizeof key, "Name=\"%s\"", name);
    out[0] = '\0';
    const char *p = strstr(start, key);
    if (p == NULL || p >= end || (p = strchr(p, '>')) == NULL || p >= end)
        return;
    size_t n = 0;
    for (p++; *p != '<' && p < end && n < MAX_ID - 1; p++)
    {
        static const char *entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
        char c = *p;
        for (size_t e = 0; c == '&' && e < sizeof entities / sizeof entities[0]; e++)
            if (strncmp(p, entities[e][0], strlen(entities[e][0])) == 0)
            {
                p += strlen(entities[e][0]) - 1;
                c = entities[e][1][0];
                break;
            }
        out[n++] = c;
    }
    while (n > 0 && (out[n - 1] == ' ' || out[n - 1] == '\n' || out[n - 1] == '\r' || out[n - 1] == '\t'))
        n--;
    out[n] = '\0';
}

static void load_devices(void)
{
    deviceCount = 0;
    const char *path = getenv("WMI_MACHINE_FILE");
    FILE *f = path == NULL ? NULL : fopen(path, "rb");
    if (f == NULL)
        return;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *xml = malloc(size + 1);
    xml[fread(xml, 1, size, f)] = '\0';
    fclose(f);
    const char *cls = strstr(xml, "Name=\"Win32_PnPSignedDriver\"");
    const char *clsEnd = cls == NULL ? NULL : strstr(cls, "</Class>");
    for (const char *inst = cls; clsEnd != NULL && deviceCount < MAX_DEVICES; )
    {
        inst = strstr(inst, "<Instance>");
        const char *instEnd = inst == NULL ? NULL : strstr(inst, "</Instance>");
        if (instEnd == NULL || instEnd > clsEnd)
            break;
        read_property(inst, instEnd, "HardWareID", hardwareIds[deviceCount]);
        read_property(inst, instEnd, "CompatID", compatibleIds[deviceCount]);
        if (hardwareIds[deviceCount][0] != '\0')
            deviceCount++;
        inst = instEnd;
    }
    free(xml);
}

void *SetupDiGetClassDevs(const void *classGuid, const void *enumerator, void *hwndParent,
                          unsigned int flags)
{
    load_devices();
    return DEVICE_SET;
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    return 1;
}

int SetupDiEnumDeviceInfo(void *deviceInfoSet, unsigned int memberIndex, SP_DEVINFO_DATA *deviceInfoData)
{
    if (memberIndex >= deviceCount)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return FALSE;
    }
    memset(deviceInfoData->classGuid, 0, sizeof deviceInfoData->classGuid);
    deviceInfoData->devInst = memberIndex;
    deviceInfoData->reserved = NULL;
    return TRUE;
}

/* A one-string REG_MULTI_SZ in UTF-16LE for the ID lists, a DWORD for the install state. */
int SetupDiGetDeviceRegistryProperty(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData,
                                     unsigned int property, unsigned int *propertyRegDataType,
                                     unsigned char *propertyBuffer,
                                     unsigned int propertyBufferSize,
                                     unsigned int *requiredSize)
{
    unsigned int device = deviceInfoData->devInst;
    if (device >= deviceCount)
    {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    unsigned char value[(MAX_ID + 2) * 2];
    unsigned int length = 0, type;
    if (property == SPDRP_HARDWAREID || property == SPDRP_COMPATIBLEIDS)
    {
        const char *id = property == SPDRP_HARDWAREID ? hardwareIds[device] : compatibleIds[device];
        if (id[0] == '\0')
        {
            errno = ERROR_INVALID_DATA;
            return FALSE;
        }
        for (const char *c = id; *c != '\0'; c++)
        {
            value[length++] = (unsigned char)*c;
            value[length++] = 0;
        }
        memset(value + length, 0, 4);
        length += 4;
        type = REG_MULTI_SZ;
    }
    else if (property == SPDRP_INSTALL_STATE)
    {
        memset(value, 0, 4);
        length = 4;
        type = REG_DWORD;
    }
    else
    {
        errno = ERROR_INVALID_DATA;
        return FALSE;
    }
    if (requiredSize != NULL)
        *requiredSize = length;
    if (propertyRegDataType != NULL)
        *propertyRegDataType = type;
    if (propertyBufferSize < length)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return FALSE;
    }
    memcpy(propertyBuffer, value, length);
    return TRUE;
}

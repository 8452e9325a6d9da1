/* Stand-in for the Windows setupapi.dll, as called through P/Invoke by Win32Helper
 * (DeviceDriversScanner reads device hardware and compatible IDs). The machine has no
 * plug-and-play devices to report: every device information set is empty.
 * The last Windows error is left in errno, where kernel32.c's GetLastError reads it. */

#include <errno.h>
#include <stdint.h>

#define FALSE 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_MORE_ITEMS 259

/* An empty set needs no storage, so its handle is a plain nonzero value (the caller keeps
 * no handle to destroy). */
#define EMPTY_DEVICE_SET ((void *)(intptr_t)1)

void *SetupDiGetClassDevs(const void *classGuid, const void *enumerator, void *hwndParent,
                          unsigned int flags)
{
    return EMPTY_DEVICE_SET;
}

int SetupDiEnumDeviceInfo(void *deviceInfoSet, unsigned int memberIndex, void *deviceInfoData)
{
    errno = ERROR_NO_MORE_ITEMS;
    return FALSE;
}

/* No device data can belong to an empty set. */
int SetupDiGetDeviceRegistryProperty(void *deviceInfoSet, void *deviceInfoData,
                                     unsigned int property, unsigned int *propertyRegDataType,
                                     unsigned char *propertyBuffer,
                                     unsigned int propertyBufferSize,
                                     unsigned int *requiredSize)
{
    errno = ERROR_INVALID_PARAMETER;
    return FALSE;
}

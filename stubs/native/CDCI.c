/* Stand-in for the touch-controller vendor's CDCI.dll, as called through P/Invoke by
 * Win32Helper (DeviceDriversScanner reads the touch firmware version). The machine has no
 * touch controller, so the library does not initialise and hands back no handle; the scanner
 * then makes no further CDCI call. */

#include <stddef.h>

void *CDCI_Initialize(void)
{
    return NULL;
}

/* Stand-in for the Windows ServiceTagPlusPlus.dll, as called through P/Invoke by
 * ServiceTagWrapper.GetServiceTag. The firmware holds no service tag, so no BSTR is returned;
 * DeviceInfo.GetServiceTag then falls back to WMI and to the tag saved in ST.bin. */

#include <stddef.h>

void *_GetServiceTag(void)
{
    return NULL;
}

/* Stand-in for the Windows kernel32.dll, as called through P/Invoke by PrisaRix.dll
 * (RegistryHelper.OOBEComplete, DeviceInfo.GetUserGeoID, Win32Helper). The machine is one
 * whose out-of-box setup has finished, located in the United States, on AC power with a full
 * battery. Mono maps "kernel32.dll" to this library through PrisaRix.dll.config. */

#include <errno.h>

#define TRUE 1
#define GEOCLASS_NATION 16
#define GEOID_UNITED_STATES 244
#define GEOID_NOT_AVAILABLE (-1)
#define AC_LINE_ONLINE 1
#define BATTERY_FLAG_HIGH 1
#define BATTERY_LIFE_UNKNOWN (-1)

typedef struct
{
    unsigned char ACLineStatus;
    unsigned char BatteryFlag;
    unsigned char BatteryLifePercent;
    unsigned char SystemStatusFlag;
    int BatteryLifeTime;
    int BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

int OOBEComplete(int *isOOBEComplete)
{
    *isOOBEComplete = TRUE;
    return TRUE;
}

int GetUserGeoID(int geoClass)
{
    return geoClass == GEOCLASS_NATION ? GEOID_UNITED_STATES : GEOID_NOT_AVAILABLE;
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    status->ACLineStatus = AC_LINE_ONLINE;
    status->BatteryFlag = BATTERY_FLAG_HIGH;
    status->BatteryLifePercent = 100;
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = BATTERY_LIFE_UNKNOWN;
    status->BatteryFullLifeTime = BATTERY_LIFE_UNKNOWN;
    return TRUE;
}

/* The stand-in libraries keep the thread's last Windows error in errno (see setupapi.c). */
int GetLastError(void)
{
    return errno;
}

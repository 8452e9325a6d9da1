/* Stand-in for the Windows advapi32.dll restart call, as called through P/Invoke by
 * Win32Helper.RebootMachine. The machine is never restarted: each request is appended as one
 * line to the file named by PRISARIX_REBOOT_FILE (default /tmp/prisarix-reboot.log).
 * Only "advapi32.dll" in lower case maps here; RegistryFake4's "Advapi32.dll" does not. */

#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define TRUE 1
#define FALSE 0

int InitiateSystemShutdownEx(const void *machineName, const void *message, unsigned int timeout,
                             int forceAppsClosed, int rebootAfterShutdown, unsigned int reason)
{
    const char *path = getenv("PRISARIX_REBOOT_FILE");
    FILE *record = fopen(path ? path : "/tmp/prisarix-reboot.log", "a");
    char stamp[32];
    time_t now = time(NULL);

    if (record == NULL)
        return FALSE;
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&now));
    fprintf(record, "%s %s timeout=%u forceAppsClosed=%d reason=0x%08x\n", stamp,
            rebootAfterShutdown ? "reboot" : "shutdown", timeout, forceAppsClosed, reason);
    fclose(record);
    return TRUE;
}

/* Stand-in for the Windows ole32.dll, as called through P/Invoke by the service
 * (UpdateService.cs, Program.Main). There is no COM security to set up here, so the call
 * succeeds as on a freshly started Windows process. */

#define S_OK 0

int CoInitializeSecurity(void *pSecDesc, int cAuthSvc, void *asAuthSvc, void *pReserved1,
                         int dwAuthnLevel, int dwImpLevel, void *pAuthList, int dwCapabilities,
                         void *pReserved3)
{
    return S_OK;
}

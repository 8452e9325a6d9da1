/* Stand-in for the Windows wininet.dll, as called through P/Invoke by
 * Win32Helper.InternetGetConnectedState (NetworkUtils.GetInternetStateDescription).
 * The machine is connected to the internet through its LAN. */

#define TRUE 1
#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(int *flags, int reserved)
{
    *flags = INTERNET_CONNECTION_LAN;
    return TRUE;
}

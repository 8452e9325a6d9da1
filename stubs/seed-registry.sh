#!/bin/sh
# Stand-in for the state of an installed Windows machine (shared/NOTES.md item 6): seeds Mono's
# file-backed registry (HKLM = /etc/mono/registry/LocalMachine, or $MONO_REGISTRY_PATH/LocalMachine)
# with the values Windows setup and the service's installer leave and the code only reads:
#   SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State  ImageState = IMAGE_STATE_COMPLETE (RegistryHelper.SystemIsInAuditMode)
#   SYSTEM\Setup                                          OOBEInProgress = 0 (RegistryHelper.SystemOobeIsInProgress, W7/W8 branch)
#   SYSTEM\CurrentControlSet\Services\PrisaRix            ImagePath = the service exe (read by the ServiceController stand-in)
#   SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PrisaRix  DisplayName = PrisaRix, DisplayVersion = the service exe's
#                                                         version (UpdateService.ClientUninstalled, at each stop)
# Mono writes the values itself, so the on-disk format (values.xml per key) is Mono's own.
# Usage: stubs/seed-registry.sh /full/path/to/PrisaRixWindowsService.exe
set -e
[ -n "$1" ] || { echo "usage: $0 SERVICE_EXE" >&2; exit 2; }
PRISARIX_IMAGE_PATH=$(realpath -m "$1") csharp -e '
using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State"))
    key.SetValue("ImageState", "IMAGE_STATE_COMPLETE");
using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\Setup"))
    key.SetValue("OOBEInProgress", 0, Microsoft.Win32.RegistryValueKind.DWord);
using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\PrisaRix"))
    key.SetValue("ImagePath", System.Environment.GetEnvironmentVariable("PRISARIX_IMAGE_PATH"), Microsoft.Win32.RegistryValueKind.ExpandString);
using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PrisaRix"))
{
    key.SetValue("DisplayName", "PrisaRix");
    key.SetValue("DisplayVersion", System.Reflection.AssemblyName.GetAssemblyName(System.Environment.GetEnvironmentVariable("PRISARIX_IMAGE_PATH")).Version.ToString());
}
'

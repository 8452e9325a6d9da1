#!/bin/sh
# Writes the README's update catalogs for the sample machine (stubs/machine/torritix-laptop.xml)
# into a site folder for the HTTPS stand-in (default: examples/site), in the formats the scan
# reads: Catalog/Products.gz, Catalog/Devices/<id>.gz, Catalog/Drivers/<id>.gz (gzip XML),
# Catalog/Apps.xml (plain XML), and the packages they name under Downloads/ with their size and
# SHA-256. Offered: a Wi-Fi driver newer than the installed one, a graphics driver equal to the
# installed one (not offered), BIOS 1.15.0 (installed 1.14.0) and an app that is not installed.
# A package is a few bytes naming it, or a copy of $PACKAGE when that is set. Also writes the
# example plug-in's (examples/Plugin) manifest and package under Plugin/; PLUGIN_SILENT=true makes
# the manifest ask for a silent install during the scan.
# Usage: sh examples/make-catalogs.sh [SITE]
set -e
site=${1:-$(dirname "$0")/site}
id=Corvane5430
mkdir -p "$site/Catalog/Devices" "$site/Catalog/Drivers"

# package NAME PATH: writes Downloads/PATH and sets size and sum.
package() {
    mkdir -p "$site/Downloads/$(dirname "$2")"
    if [ -n "$PACKAGE" ]; then cp "$PACKAGE" "$site/Downloads/$2"; else echo "test package $1" > "$site/Downloads/$2"; fi
    size=$(wc -c < "$site/Downloads/$2" | tr -d ' ')
    sum=$(sha256sum "$site/Downloads/$2" | cut -d' ' -f1 | tr a-f A-F)
}

gzip -nc > "$site/Catalog/Products.gz" <<EOF
<Catalog>
  <Product ID="$id" BiosSysID="0B2C" Name="Torritix Corvane 5430" />
</Catalog>
EOF

gzip -nc > "$site/Catalog/Devices/$id.gz" <<EOF
<Product CatalogVersion="1" CatalogReleaseDate="6/21/2024" CatalogReleaseTime="12:00">
  <Devices>
    <Device DriverID="WIFI23" Version="23.20.0.3" PnP="PCI\VEN_8086&amp;DEV_51F0&amp;SUBSYS_00948086" />
    <Device DriverID="GFX31" Version="31.0.101.4502" PnP="PCI\VEN_8086&amp;DEV_A7A1&amp;SUBSYS_0B2C1B7E" />
  </Devices>
</Product>
EOF

package WIFI23 Network/Intel-WiFi_WIFI23_WIN_23.20.0.3_A05.EXE; wifi="Checksum=\"$sum\" Size=\"$size\""
package GFX31 Video/Intel-Graphics_GFX31_WIN_31.0.101.4502_A03.EXE; gfx="Checksum=\"$sum\" Size=\"$size\""
package BIOS115 BIOS/Corvane_5430_1.15.0.exe; bios="Checksum=\"$sum\" Size=\"$size\""
gzip -nc > "$site/Catalog/Drivers/$id.gz" <<EOF
<Product CatalogVersion="1" CatalogReleaseDate="6/21/2024" CatalogReleaseTime="12:00">
  <Drivers>
    <Driver ID="WIFI23" Title="Intel Wi-Fi 6E AX211 Driver" VendorVersion="23.20.0.3" Version="A05" Type="Network" Importance="Recommended" OS="WB64" Released="6/21/2024">
      <File Folder="Network" File="Intel-WiFi_WIFI23_WIN_23.20.0.3_A05.EXE" $wifi SilentInstall="Y" />
    </Driver>
    <Driver ID="GFX31" Title="Intel Iris Xe Graphics Driver" VendorVersion="31.0.101.4502" Version="A03" Type="Video" Importance="Recommended" OS="WB64" Released="6/21/2024">
      <File Folder="Video" File="Intel-Graphics_GFX31_WIN_31.0.101.4502_A03.EXE" $gfx SilentInstall="Y" />
    </Driver>
    <Driver ID="BIOS115" Title="Torritix Corvane 5430 System BIOS" VendorVersion="1.15.0" Version="1.15.0" Type="BIOS" Importance="Urgent" OS="WB64" Released="6/21/2024">
      <File Folder="BIOS" File="Corvane_5430_1.15.0.exe" $bios SilentInstall="Y" />
    </Driver>
  </Drivers>
</Product>
EOF

package APP1 Apps/Torritix-Power-Manager_3.1.0.0.exe
cat > "$site/Catalog/Apps.xml" <<EOF
<AppCatalog>
  <AppList ID="1" Version="1.0" LastModifiedDate="6/21/2024">
    <App DisplayName="Torritix Power Manager" ID="APP1" Version="3.1.0.0" QuariVik="A00" Importance="Recommended"
         FileName="Apps/Torritix-Power-Manager_3.1.0.0.exe" FileChecksum="$sum" FileSize="$size" SilentInstall="Y"
         OS="WB64" LOB="ALL" SYSTEMID="ALL" InstallIfAbsent="Y" H="N" />
  </AppList>
</AppCatalog>
EOF

package PLUGIN ../Plugin/ExampleTool.exe
cat > "$site/Plugin/manifest.txt" <<EOF
name=Torritix Example Tool
version=2.0.0.0
package=https://downloads.example/Plugin/ExampleTool.exe
plugin.host.issilent=${PLUGIN_SILENT:-false}
EOF

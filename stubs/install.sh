#!/usr/bin/env bash
# Stand-in for the CAD application's installer: it installs in DIR only what the hotfix reads.
#   DIR/registry  a Mono registry store (MONO_REGISTRY_PATH): HKLM\<RaptorPath>\<RaptorMapProductCode>:409
#                 with Release and Location, and HKLM\<InstallPath> with DisplayVersion at SP1Version
#   DIR/app       the install folder, holding the branding file (stubs/Branding.csproj) as BrandingDLL
# Usage: install.sh DIR [RELEASE] [BRANDING_VERSION]; RELEASE defaults to SP1Version, BRANDING_VERSION
# to SP2Version. Names and versions are read from src/Program.cs.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
. "$here/constants.sh"
dir=$(mkdir -p "$1" && cd "$1" && pwd)
hklm=$dir/registry/LocalMachine
value() { printf '<value name="%s" type="string">%s</value>' "$(const "$1")" "$2"; }
key() { mkdir -p "$1" && echo "<values>$2</values>" > "$1/values.xml"; }

# Mono opens keys by their lowercased names; the product key is also listed under the installer's casing.
product=$(const RaptorMapProductCode):409
raptor=$hklm/$(lower "$(const RaptorPath)")
key "$raptor/$(lower "$product")" "$(value ReleaseValueName "${2:-$(const SP1Version)}")$(value LocationValueName "$dir/app")"
ln -sfn "$(lower "$product")" "$raptor/$product"
key "$hklm/$(lower "$(const InstallPath)")" "$(value DisplayVersionValueName "$(const SP1Version)")"

mkdir -p "$dir/app"
dotnet build "$here/Branding.csproj" -nologo -v q -p:InformationalVersion="${3:-$(const SP2Version)}" -o "$dir/branding" > "$dir/branding.log" \
  || { cat "$dir/branding.log"; exit 1; }
cp "$dir/branding/Branding.dll" "$dir/app/$(const BrandingDLL)"

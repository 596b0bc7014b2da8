#!/usr/bin/env bash
# Runs the built hotfix (dotnet build src) under an X display, each case against its own store and install
# folder from stubs/install.sh, and checks the message shown and the values left: xvfb-run -a bash tests/run.sh
set -u
here=$(cd "$(dirname "$0")" && pwd)
. "$here/../stubs/constants.sh"
SP1=$(const SP1Version) SP2=$(const SP2Version) raptor_path=$(const RaptorPath)
passed=0 failed=0
check() { # NAME EXPECTED ACTUAL
  if [ "$2" == "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: expected '$2', got '$3'"; fi
}
store() { # [RELEASE] [BRANDING_VERSION]: a new store and install folder in $dir
  dir=$(mktemp -d)
  bash "$here/../stubs/install.sh" "$dir" "$@"
  raptor=$dir/registry/LocalMachine/$(lower "$raptor_path")
  product=$raptor/$(lower "$(const RaptorMapProductCode):409")
  uninstall=$dir/registry/LocalMachine/$(lower "$(const InstallPath)")
}
hotfix() { bash "$here/run-hotfix.sh" "$dir"; }
values() { # Release and DisplayVersion as they stand
  perl -0ne 'print "$1 " if /name="(?:Release|DisplayVersion)"\s+type="string">([^<]*)/' "$product/values.xml" "$uninstall/values.xml"
}

store
check "applies: message" "Hotfix successfully applied." "$(hotfix)"
check "applies: values" "$SP2 $SP2 " "$(values)"

store
sed -i "s/$SP1/12.0.000.0/" "$uninstall/values.xml"
hotfix > /dev/null
check "DisplayVersion not at SP1: values" "$SP2 12.0.000.0 " "$(values)"

for case in "Release at SP2" "branding at another version" "branding absent" "Location missing"; do
  case $case in
    "Release at SP2") store "$SP2" ;;
    "branding at another version") store "$SP1" 12.0.000.0 ;;
    "branding absent") store && rm "$dir/app/$(const BrandingDLL)" ;;
    "Location missing") store && rm -r "$dir/app" ;;
  esac
  before=$(values)
  check "$case: message" "Hotfix not required." "$(hotfix)"
  check "$case: values" "$before" "$(values)"
done

store
rm -r "$raptor"
check "no key at RaptorPath" "The following registry key was not found:
HKLM\\$raptor_path" "$(hotfix)"

store
rm -r "$raptor"/*
check "no product key" "does not appear to be properly installed." "$(hotfix | grep -o 'does not appear to be properly installed.')"

echo "$passed passed, $failed failed"
[ "$failed" == 0 ]

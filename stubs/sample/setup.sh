#!/usr/bin/env bash
# Lays out the sample in the folder given: the FTK module installed at version 8.5.5.0 in
# install/FTK, its registry values under registry/ and its running service under services/, the
# roots of the registry and service stand-ins (REGISTRY_STUB_ROOT, SERVICES_STUB_ROOT).
set -euo pipefail
run="$1"
sample="$(cd "$(dirname "$0")" && pwd)"

rm -rf "$run/install" "$run/registry" "$run/services"
mkdir -p "$run/install" "$run/services"
cp -r "$sample/install/FTK" "$run/install/FTK"

hklm="$run/registry/HKEY_LOCAL_MACHINE/SOFTWARE"
uninstall="$hklm/Microsoft/Windows/CurrentVersion/Uninstall/{54563689-55C2-4FD6-B0F5-2409047D6D91}"
mkdir -p "$hklm/Velriro/FTK" "$uninstall"
echo "{ \"InstallDir\": \"$run/install/FTK\", \"Version\": \"8.5.5.0\" }" > "$hklm/Velriro/FTK/values.json"
echo '{ "SuiteVersion": "8.5.5" }' > "$hklm/Velriro/values.json"
echo '{ "DisplayVersion": "8.5.5.0" }' > "$uninstall/values.json"
echo '{ "status": "Running", "canStop": true, "disabled": false, "dependentServices": [] }' > "$run/services/SampleModuleService.json"

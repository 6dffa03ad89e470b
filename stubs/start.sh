#!/usr/bin/env bash
# Starts the program on the sample: builds it, packs stubs/sample/patch into a copy of the
# executable (stubs/pack.py), lays out a fresh sample under .run/ (the install folder, the registry
# and service stand-ins' roots) and runs the packed program with the arguments given, e.g. /silent.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
run="${SAMPLE_RUN_DIR:-$root/.run}"
sample="$root/stubs/sample"

dotnet build "$root/001_VelriroPatchManagerClient" -o "$run/app" -v quiet -nologo >/dev/null
python3 "$root/stubs/pack.py" "$sample/patch" "$run/app/VelriroPatchManager" "$run/app/PatchInstaller"

rm -rf "$run/install" "$run/registry" "$run/services"
mkdir -p "$run/install" "$run/services"
cp -r "$sample/install/FTK" "$run/install/FTK"

hklm="$run/registry/HKEY_LOCAL_MACHINE/SOFTWARE"
mkdir -p "$hklm/Velriro/FTK" "$hklm/Microsoft/Windows/CurrentVersion/Uninstall/{54563689-55C2-4FD6-B0F5-2409047D6D91}"
echo "{ \"InstallDir\": \"$run/install/FTK\", \"Version\": \"8.5.5.0\" }" > "$hklm/Velriro/FTK/values.json"
echo '{ "SuiteVersion": "8.5.5" }' > "$hklm/Velriro/values.json"
echo '{ "DisplayVersion": "8.5.5.0" }' > "$hklm/Microsoft/Windows/CurrentVersion/Uninstall/{54563689-55C2-4FD6-B0F5-2409047D6D91}/values.json"
echo '{ "status": "Running", "canStop": true, "disabled": false, "dependentServices": [] }' > "$run/services/SampleModuleService.json"

export REGISTRY_STUB_ROOT="$run/registry" SERVICES_STUB_ROOT="$run/services"
exec "$run/app/PatchInstaller" "$@"

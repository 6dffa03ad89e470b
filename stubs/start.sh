#!/usr/bin/env bash
# Starts the program on the sample: builds it, packs the sample patch (or the patch folder that
# SAMPLE_PATCH names) into a copy of the executable (stubs/pack.py), lays out a fresh sample under
# .run/ (stubs/sample/setup.sh) and runs the packed program with the arguments given, e.g. /silent.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
run="${SAMPLE_RUN_DIR:-$root/.run}"
run="$(mkdir -p "$run" && cd "$run" && pwd)"

dotnet build "$root/001_VelriroPatchManagerClient" -o "$run/app" -v quiet -nologo >/dev/null
python3 "$root/stubs/pack.py" "${SAMPLE_PATCH:-$root/stubs/sample/patch}" "$run/app/VelriroPatchManager" "$run/app/PatchInstaller"
"$root/stubs/sample/setup.sh" "$run"

export REGISTRY_STUB_ROOT="$run/registry" SERVICES_STUB_ROOT="$run/services"
exec "$run/app/PatchInstaller" "$@"

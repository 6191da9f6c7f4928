#!/usr/bin/env bash
# Prepares this host with what a Windows machine has and Linux lacks, for a run of the service
# against the cloud stand-in (README "Running against the cloud stand-in"). Run it with the
# environment the service will run with (MONO_REGISTRY_PATH: the registry it reads).
#   stubs/host-setup.sh [port]      port of the cloud stand-in, default 8710
set -euo pipefail
cd "$(dirname "$0")/.."
port="${1:-8710}"
export MONO_IOMAP=all
dotnet build IXVEVO.slnx -nologo -clp:ErrorsOnly
# The registry values Windows keeps (setup state: image complete) and the service's local
# configuration file in its data folder, its endpoints at http://127.0.0.1:$port/.
mono bin/cloudservers.exe --setup --port "$port"
# The stand-in device that WMI describes.
device="${WMI_DEVICE_FILE:-$PWD/bin/wmi-device.json}"
test -f "$device" && echo "WMI device file: $device"
# The logged-on user: the Windows-API stand-in presents the user who runs the process on console
# session 1; it only has to be built.
test -f bin/libwin32.so && echo "Console session 1: $(id -un)"
echo "Registry (HKLM): ${MONO_REGISTRY_PATH:-/etc/mono/registry, the Mono default}"

#!/usr/bin/env bash
# Starts the gripper stand-in, runs the example against it through the WMI stand-in, stops it.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/GripperDevice -v q -nologo -clp:ErrorsOnly
dotnet build example -v q -nologo -clp:ErrorsOnly
export WMI_PNP_ENTITIES=$(mktemp)
dotnet stubs/GripperDevice/bin/Debug/net10.0/GripperDevice.dll &
device=$!
trap 'kill $device; wait $device; rm -f "$WMI_PNP_ENTITIES"' EXIT
for i in $(seq 50); do [ -s "$WMI_PNP_ENTITIES" ] && break; sleep 0.1; done
dotnet example/bin/Debug/net10.0/Example.dll "$@"

#!/usr/bin/env bash
# Builds every part into bin/ and runs the tests under Mono, with a registry, event log and
# notification centre of their own under bin/test-run (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build IXVEVO.slnx -nologo -clp:ErrorsOnly
run="$PWD/bin/test-run"
rm -rf "$run" && mkdir -p "$run"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="$run/registry"
export MONO_EVENTLOG_TYPE="local:$run/eventlog"
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# Mono keeps HKCU under $HOME/.mono/registry (MONO_REGISTRY_PATH moves only HKLM).
# WinForms windows need an X server: Xvfb unless there is a display.
x=(); [ -n "${DISPLAY:-}" ] || x=(xvfb-run -a)
HOME="$run/home" "${x[@]}" mono "$runner" bin/IXVEVO.Tests.dll -noappdomain -xml "$run/results.xml" "$@"

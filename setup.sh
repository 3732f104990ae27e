#!/usr/bin/env bash
# Machine setup for RemoteDesk.Agent on Linux: Mono (the net48 runtime), libgdiplus, Xvfb, and
# PowerShell 7 (the served dotnet tool) linked as the `powershell` the agent calls.
# Called by the README and .ci/run; afterwards put stubs/bin and .tools on PATH.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null \
   || ! ldconfig -p | grep -q libgdiplus; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq mono-complete libgdiplus xvfb xauth >/dev/null
fi
if [ ! -x "$root/.tools/pwsh" ]; then
  dotnet tool install --tool-path "$root/.tools" PowerShell --version 7.6.10 >/dev/null
fi
ln -sf "$root/.tools/pwsh" "$root/.tools/powershell"
chmod +x "$root"/stubs/bin/* 2>/dev/null || true

#!/usr/bin/env bash
# Builds the native stand-ins into lib<Name>.so in the agent's bin folder, under each name the agent's
# DllImports use (Linux names are case-sensitive), and the FAPMonitor.sys stand-in into the driver folder.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:?usage: build.sh <bin folder> [<driver folder>]}
mkdir -p "$out"
build() { gcc -shared -fPIC -O2 -Wall -o "$out/lib$2.so" "$here/$1.c" -lpthread; }
build FSMonitorClient FSMonitorClient
build Setupapi Setupapi
build ClusterEvtSubscribe ClusterEvtSubscribe
build Netapi32 Netapi32
build Netapi32 netapi32
build Secur32 Secur32
build Secur32 secur32
build kernel32 kernel32
if [ -n "${2:-}" ]; then
  mkdir -p "$2"
  mcs -nologo -target:library -out:"$2/FAPMonitor.sys" "$here/../driver/FAPMonitor.cs"
fi

#!/usr/bin/env bash
# Starts the agent here as its users start it (AgentMain.Main from its bin folder, under Mono with
# MONO_IOMAP=all, under Xvfb for the tray icon), against the FAP server stand-in and the Windows stand-ins.
#   FAP_SERVER_PORT   the stand-in server's port on 127.0.0.1 (default 8400)
#   FAP_STANDIN_DIR   the folder of the Windows stand-ins' state and input (default run/standins)
#   FAP_SERVER_DATA   the stand-in server's answers and what it receives (default run/server, filled from
#                     stubs/FapServer/example the first time)
# The shares of the example live in VOLUME1 beside bin, mapped to \Device\HarddiskVolume1 in drives.map and named
# by the relative path ..\VOLUME1 in upper case: the agent upper-cases local paths, as Windows' file system allows.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
port=${FAP_SERVER_PORT:-8400}
export FAP_STANDIN_DIR=${FAP_STANDIN_DIR:-$top/run/standins}
data=${FAP_SERVER_DATA:-$top/run/server}

dotnet build "$top/stubs/FapServer/FapServerStub.csproj" -nologo -v q
stub="mono $top/stubs/FapServer/bin/Debug/net48/FapServerStub.exe"

mkdir -p "$FAP_STANDIN_DIR/services" "$top/VOLUME1/FINANCE" "$top/VOLUME1/PROJECTS"
[ -f "$FAP_STANDIN_DIR/drives.map" ] || echo '..\VOLUME1\ = \Device\HarddiskVolume1' > "$FAP_STANDIN_DIR/drives.map"
echo Running > "$FAP_STANDIN_DIR/services/WelreRelFileAuditPlus -AgentService"
if [ ! -d "$data" ]; then
  mkdir -p "$data"
  for f in "$top"/stubs/FapServer/example/*.json; do
    sed -e 's#%VOLUME%#..\\\\VOLUME1#g' -e "s#%HOST%#$(hostname)#g" "$f" > "$data/$(basename "$f")"
  done
fi

$stub install "$port"
setsid $stub serve "$port" "$data" > "$top/run/server.log" 2>&1 &
pids=$!
trap 'kill $pids 2>/dev/null || true' EXIT
echo "FAP server stand-in on 127.0.0.1:$port, its output in run/server.log"

# an X display with a system tray for the tray icon (in sessions of their own, so that Ctrl+C reaches the agent only)
rm -f "$top/run/display"
setsid Xvfb -displayfd 3 -nolisten tcp 3> "$top/run/display" > /dev/null 2>&1 &
pids="$pids $!"
until [ -s "$top/run/display" ]; do sleep 0.1; done
export DISPLAY=:$(cat "$top/run/display")
if command -v trayer > /dev/null; then setsid trayer > /dev/null 2>&1 & pids="$pids $!"; fi

# as the service wrapper that runs the agent on Windows: the agent's standard input is handed the lines typed here, and
# FAP::STOP once the agent's service is marked Stopped (the tray menu's stop) or at Ctrl+C (Mono sets up no Ctrl+C handler
# for a program whose input is not a terminal); the service is Stopped when the agent ends
service="$FAP_STANDIN_DIR/services/WelreRelFileAuditPlus -AgentService"
console() {
  trap 'echo FAP::STOP 2> /dev/null || true' INT
  trap '' PIPE
  local open=1 line
  until [ "$(cat "$service")" = Stopped ]; do
    if [ $open = 0 ]; then sleep 1
    elif read -r -t 1 line; then echo "$line" 2> /dev/null || true
    elif [ $? -le 128 ]; then open=0
    fi
  done
  echo FAP::STOP 2> /dev/null || true
}
cd "$top/bin"
console | { trap '' INT; MONO_IOMAP=all mono FileAuditPlusAgent.exe || status=$?; echo Stopped > "$service"; exit ${status:-0}; }

#!/usr/bin/env bash
# Starts xRemote with the stand-ins of stubs/: the report service in the background on 127.0.0.1,
# stubs/bin (the mstsc stand-in) on PATH, and the report variables pointing at this machine.
# Without a display it runs under xvfb-run. Arguments go to the program (mstsc-style command line).
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
port="${XLAB_REPORT_SERVER_PORT:-5080}"
export XLAB_REPORT_PRODUCT_KEY="${XLAB_REPORT_PRODUCT_KEY:-local-stand-in}"
export XLAB_REPORT_ENDPOINT="${XLAB_REPORT_ENDPOINT:-http://127.0.0.1:$port/report-api/}"
export PATH="$root/stubs/bin:$PATH"
dotnet build "$root/XRemote.sln" -nologo -v q
dotnet "$root/stubs/ReportServer/bin/Debug/net10.0/ReportServer.dll" --port "$port" \
    --dir "${XLAB_REPORT_SERVER_DIR:-$HOME/.local/share/xRemote/report-uploads}" &
server=$!
trap 'kill "$server" 2>/dev/null || true' EXIT
run=(dotnet "$root/Desktop/bin/Debug/net10.0/XRemote.Desktop.dll" "$@")
if [ -z "${DISPLAY:-}" ] && [ -z "${WAYLAND_DISPLAY:-}" ]; then
    run=(xvfb-run -a -s "-screen 0 1400x900x24" "${run[@]}")
fi
"${run[@]}"

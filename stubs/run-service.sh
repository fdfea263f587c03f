#!/usr/bin/env bash
# Starts SolsaRex.Service on this Linux machine with the stand-ins from stubs/: builds the
# stand-in Windows spooler (stubs/winspool), creates the stand-in printers that the shipped
# solsarex.config.json names (ReceiptPrinter on port USB001, KitchenPrinter on port USB002) in
# the spool folder, starts Xvfb as the display for the preview dialog when there is none, and runs
# the service in the foreground (Ctrl+C stops it). Documents printed land as .prn files in
# $SOLSAREX_SPOOL_DIR/<printer>/.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)

gcc -shared -fPIC -o "$root/stubs/winspool/libwinspool.drv.so" "$root/stubs/winspool/winspool.c"
export LD_LIBRARY_PATH="$root/stubs/winspool${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

export SOLSAREX_SPOOL_DIR="${SOLSAREX_SPOOL_DIR:-/tmp/solsarex-spool}"
for printer in ReceiptPrinter:USB001 KitchenPrinter:USB002; do
  mkdir -p "$SOLSAREX_SPOOL_DIR/${printer%%:*}"
  echo "${printer#*:}" > "$SOLSAREX_SPOOL_DIR/${printer%%:*}/port"
done

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  Xvfb "$DISPLAY" -screen 0 1280x1024x24 -nolisten tcp -noreset >/dev/null 2>&1 &
  trap 'kill $! 2>/dev/null' EXIT
fi

dotnet build "$root/src" -c Release -v q -nologo
cd "$root/src/bin/Release/net10.0"
./SolsaRex.Service "$@"

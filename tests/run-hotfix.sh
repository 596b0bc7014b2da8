#!/usr/bin/env bash
# Starts the built hotfix against DIR, made by stubs/install.sh, presses OK on its message box and prints
# the message it showed. Needs an X display: xvfb-run -a bash tests/run-hotfix.sh DIR
set -u
out=$(mktemp)
MONO_REGISTRY_PATH=$1/registry mono --trace=M:System.Windows.Forms.MessageBox:Show \
  "$(dirname "$0")/../src/bin/Debug/net48/Hotfix.exe" > "$out" 2>&1 &
while kill -0 $! 2> /dev/null; do
  w=$(timeout 10 xdotool search --sync --name Hotfix | head -n 1) && xdotool key --window "$w" Return 2> /dev/null
  sleep 0.5
done
perl -0ne 'print "$1\n" if /ENTER: System\.Windows\.Forms\.MessageBox:Show .*?\[STRING:0x\w+:(.*?)\], \[STRING/s' "$out"
rm -f "$out"

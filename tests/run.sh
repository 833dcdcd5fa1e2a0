#!/usr/bin/env bash
# Builds ResurrectionUpdaterStarter and the updater's stand-in, then runs the program under mono on
# its own Xvfb display and answers its dialogs with xdotool.
set -u
cd "$(dirname "$0")/.."
tmp=$(mktemp -d)
pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null; wait "$p" 2>/dev/null; done; rm -rf "$tmp"; }
trap "cleanup 2>/dev/null" EXIT
dotnet build src -c Release -v q -nologo >"$tmp/build.log" &&
  dotnet build stubs/ResurrectionUpdater -c Release -o "$tmp/stand-in" -v q -nologo >>"$tmp/build.log" ||
  { cat "$tmp/build.log"; echo "0 passed, 1 failed"; exit 1; }
d=99; while [ -e "/tmp/.X$d-lock" ]; do d=$((d + 1)); done
Xvfb ":$d" -nolisten tcp 2>/dev/null & pids+=($!)
export DISPLAY=":$d"
timeout 10 bash -c "until xdotool getdisplaygeometry; do sleep 0.1; done" >/dev/null 2>&1
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1: $2"; fi; }

# A fresh application folder with the program and an old updater beside it, a download of the
# stand-in in another folder, and a running native process named ResurrectionUpdater.
setup() {
  base=$tmp/$1 app=$tmp/$1/app dl=$tmp/$1/download
  mkdir -p "$app" "$dl"
  cp src/bin/Release/net48/ResurrectionUpdaterStarter.exe "$app/"
  echo old >"$app/ResurrectionUpdater.exe"
  cp "$tmp/stand-in/ResurrectionUpdater.exe" "$dl/"
  cp /bin/sleep "$base/ResurrectionUpdater"
  "$base/ResurrectionUpdater" 60 & updater=$!; pids+=($updater)
  state=$(state)
}
state() { (cd "$base" && find . -type f -exec md5sum {} + | sort); }
running() { [ -d "/proc/$1" ] && ! grep -q '^[^)]*) Z' "/proc/$1/stat"; }
# Starts the program with ARGS, answers each "title=key" of $dialogs in turn, and fails when a
# dialog does not show or the program does not end.
run() {
  mono "$app/ResurrectionUpdaterStarter.exe" "$@" & local pid=$! w d; pids+=($pid)
  for d in "${dialogs[@]}"; do
    w=$(timeout 25 bash -c 'until xdotool search --onlyvisible --name "$0"; do sleep 0.2; done' "^${d%=*}\$" 2>/dev/null | head -1)
    [ -n "$w" ] && xdotool windowfocus --sync "$w" key "${d##*=}" || { w=; break; }
  done
  [ -n "$w" ] && timeout 15 tail --pid="$pid" -f /dev/null && wait "$pid" || { kill "$pid"; return 1; }
}

setup info; dialogs=(Information=Return)
check "no arguments: Information, then ends" 'run'
check "no arguments: nothing written" '[ "$(state)" = "$state" ]'

setup job; dialogs=("Self-update finished.=Return")
value="$tmp/job/my application"
check "update: OK ends the program" 'run "$dl/ResurrectionUpdater.exe" "$value"'
timeout 15 bash -c "until [ -s '$app/ResurrectionUpdater.log' ]; do sleep 0.1; done"
check "update: running updater ended" '! running $updater'
check "update: download moved into place" '[ ! -e "$dl/ResurrectionUpdater.exe" ] && cmp -s "$tmp/stand-in/ResurrectionUpdater.exe" "$app/ResurrectionUpdater.exe"'
check "update: restarted as auto with the value" '[ "$(cat "$app/ResurrectionUpdater.log")" = "$(printf "auto\n%s" "$value")" ]'

setup cancel; dialogs=("Self-update finished.=Escape")
check "Cancel ends the program" 'run "$dl/ResurrectionUpdater.exe" value'
check "Cancel changes nothing" '[ "$(state)" = "$state" ] && running $updater'

setup missing; dialogs=("Self-update finished.=Return" Error=Return)
check "missing download: Error after OK" 'run "$dl/none.exe" value'
check "missing download changes nothing" '[ "$(state)" = "$state" ] && running $updater'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]

#!/usr/bin/env bash
# Builds the Windows build and runs every --selftest-* suite of Main under Wine, then the suites of the
# private stores natively on .NET for Linux (Wine keeps no file ACLs; PrivateStoreFiles' branch for other systems).
#   bash selftest.sh                   all suites
#   bash selftest.sh --selftest-auth   one suite
# Ends with "N passed, N failed[, N skipped]" over both passes; exit 1 if a suite failed or crashed.
# selftest-skip.txt names checks (or whole suites) that may not count, as "<exact text> :: <reason>";
# a text that ends in "*" names the checks that begin with it (for texts that carry a random folder name).
set -u
cd "$(dirname "$0")"
export WINEDEBUG=-all LANG=C.UTF-8
unset LC_ALL
# A Wine prefix of its own, new for every run, so no state from an earlier run counts.
export WINEPREFIX="${SELFTEST_WINEPREFIX:-$PWD/out/wine}"
# Wine 8 lacks the double-mapped code pages of .NET's W^X: freeing a DynamicMethod (System.Text.Json
# accessors) ends in "Internal CLR error (0x80131506)" at the next GC. Plain mapping runs.
export DOTNET_EnableWriteXorExecute=0
OUT=out/win-x64
RID=win-x64; [ "$(uname -m)" = aarch64 ] && RID=win-arm64 && OUT=out/win-arm64

dotnet publish FenvaRix.csproj -c Release -r "$RID" --self-contained -o "$OUT" -nologo -v q -clp:ErrorsOnly || exit 1

# Stand-ins (stubs/<name>/), built as Windows programs since the Wine process starts them.
for p in stubs/*/*.csproj; do
  [ -e "$p" ] || continue
  n=$(basename "$(dirname "$p")")
  dotnet publish "$p" -c Release -r "$RID" --self-contained -o "out/stubs/$n" -nologo -v q -clp:ErrorsOnly || exit 1
done
# The relay self-tests start the relay stand-in from the Wine process (RelayTests.LokalerRelay runs
# an .exe directly, so no DOTNET_EXE is needed).
export VV_RELAY_DLL="${VV_RELAY_DLL:-$(winepath -w out/stubs/relay/RelayStandIn.exe 2>/dev/null)}"

SUITES=(--selftest-release --selftest-auth --selftest-ampel --selftest-betrieb --selftest-daten --selftest-log
  --selftest-ui --selftest-schutzstatus --selftest-telegram --selftest-dienstzugang --selftest-update
  --selftest-dienst --selftest-screentime --selftest-relay --selftest-website --selftest-cockpit
  --selftest-waechter --selftest-browse-adguard --selftest-browse --selftest-action1-lesen --selftest-action1
  --selftest-adguard --selftest-product --selftest-konten --selftest-personen --selftest-agent
  --selftest-dienste --selftest-adguard-w2 --selftest)
[ $# -gt 0 ] && SUITES=("$@")

declare -A SKIP
PREFIXES=()
if [ -f selftest-skip.txt ]; then
  while IFS= read -r line; do
    case "$line" in ''|'#'*) continue ;; esac
    t="${line%% :: *}"
    case "$t" in *'*') PREFIXES+=("${t%'*'}") ;; *) SKIP["$t"]=1 ;; esac
  done < selftest-skip.txt
fi
skipped_check() {
  [ -n "${SKIP[$1]:-}" ] && return 0
  local x; for x in "${PREFIXES[@]}"; do [[ "$1" == "$x"* ]] && return 0; done
  return 1
}

# run_suite <label> <token> <command...>: runs one suite, prints its summary and its failing checks, counts them.
passed=0; failed=0; skipped=0; notrun=0; bad=0
run_suite() {
  local label=$1 s=$2; shift 2
  echo "== $label $s"
  local log; log=$(mktemp)
  timeout -k 10 "${SUITE_TIMEOUT:-600}" "$@" "$s" > "$log" 2>&1
  local rc=$?
  # The Windows build writes the console in code page 1252; the native build writes UTF-8.
  if [ "$label" = wine ]; then iconv -f WINDOWS-1252 -t UTF-8 < "$log" | tr -d '\r' > "$log.u"; else cp "$log" "$log.u"; fi
  local summary; summary=$(grep -a -E '[0-9]+/[0-9]+ bestanden' "$log.u" | tail -n 1)
  if [ -z "$summary" ]; then
    tail -n 30 "$log.u"
    echo "   crashed or timed out (exit $rc)"
    failed=$((failed + 1)); bad=1; rm -f "$log" "$log.u"; return
  fi
  local p t f sk=0 l name
  p=$(sed -E 's/.*[^0-9-](-?[0-9]+)\/([0-9]+) bestanden.*/\1/' <<<"$summary")
  t=$(sed -E 's/.*[^0-9-](-?[0-9]+)\/([0-9]+) bestanden.*/\2/' <<<"$summary")
  if [ "$p" -lt 0 ]; then
    tail -n 30 "$log.u"; echo "   $summary: crashed"
    failed=$((failed + 1)); bad=1; rm -f "$log" "$log.u"; return
  fi
  f=$((t - p))
  while IFS= read -r l; do
    name="${l#FEHL }"
    if skipped_check "$name"; then sk=$((sk + 1)); else echo "   $l"; fi
  done < <(grep -a -E '^FEHL ' "$log.u")
  f=$((f - sk))
  if [ "$sk" -gt 0 ]; then echo "   $summary ($sk skipped)"; else echo "   $summary"; fi
  passed=$((passed + p)); failed=$((failed + f)); skipped=$((skipped + sk))
  if [ "$f" -gt 0 ] || { [ "$rc" -ne 0 ] && [ "$sk" -eq 0 ]; }; then bad=1; fi
  rm -f "$log" "$log.u"
}

echo "=== Pass 1: the Windows build under Wine"
rm -rf "$WINEPREFIX"; wineboot -i >/dev/null 2>&1; wineserver -p 2>/dev/null
# No debugger on an unhandled exception: the suite just ends.
wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion\AeDebug' /v Debugger /t REG_SZ /d '' /f >/dev/null 2>&1
for s in "${SUITES[@]}"; do
  if [ -n "${SKIP[$s]:-}" ]; then echo "== wine $s"; echo "   not run (selftest-skip.txt)"; notrun=$((notrun + 1)); continue; fi
  run_suite wine "$s" wine "$OUT/FenvaRix.exe"
done
wineserver -k 2>/dev/null

# Pass 2: the suites of the private stores, which Wine refuses (no file ACLs), natively; the relay stand-in too.
NATIVE=()
for s in --selftest-konten --selftest-product --selftest-personen --selftest-schutzstatus --selftest-waechter \
  --selftest-relay --selftest-website; do
  [[ " ${SUITES[*]} " == *" $s "* ]] && NATIVE+=("$s")
done
if [ ${#NATIVE[@]} -gt 0 ]; then
  echo "=== Pass 2: the native build on .NET for Linux"
  dotnet build FenvaRix.csproj -c Release -o out/linux -nologo -v q -clp:ErrorsOnly || exit 1
  dotnet build stubs/relay/RelayStandIn.csproj -c Release -o out/stubs-linux/relay -nologo -v q -clp:ErrorsOnly || exit 1
  export VV_RELAY_DLL="$PWD/out/stubs-linux/relay/RelayStandIn.dll"
  for s in "${NATIVE[@]}"; do run_suite native "$s" dotnet out/linux/FenvaRix.dll; done
fi

[ "$notrun" -gt 0 ] && echo "$notrun suites not run under Wine (selftest-skip.txt names them)"
if [ "$skipped" -gt 0 ]; then echo "$passed passed, $failed failed, $skipped skipped"; else echo "$passed passed, $failed failed"; fi
exit $bad

#!/usr/bin/env bash
# ./run.sh test                        installs what is missing, builds everything, runs all tests
# ./run.sh start login|add|manage|list builds if needed and runs the example as a host would
set -uo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 MONO_IOMAP=all

packages="mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth gcc zlib1g-dev"
missing=$(for p in $packages; do dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing || exit 1
fi

case "${1:-}" in
test)
  dotnet build tests -v q -nologo || exit 1
  # the tests get a registry (~/.mono/registry) and application-data folder of their own
  home=$(mktemp -d)
  log=$(mktemp)
  HOME="$home" DOTNET_CLI_HOME="$HOME" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" XDG_CONFIG_HOME= \
    timeout 1200 xvfb-run -a dotnet test tests --no-build 2>&1 | tee "$log"
  passed=$(grep -oE 'Passed: +[0-9]+' "$log" | grep -oE '[0-9]+' | tail -1)
  failed=$(grep -oE 'Failed: +[0-9]+' "$log" | grep -oE '[0-9]+' | tail -1)
  rm -rf "$home" "$log"
  if [ -z "$passed" ]; then
    echo "0 passed, 1 failed"
    exit 1
  fi
  echo "$passed passed, $failed failed"
  [ "$failed" = 0 ]
  ;;
start)
  built=$(dotnet build example -v q -nologo 2>&1) || { echo "$built"; exit 1; }
  export SITES_ROOT="${SITES_ROOT:-$PWD/stubs/sites}"
  if [ -n "${DISPLAY:-}" ]; then
    mono example/bin/Debug/net48/Example.exe "${@:2}"
  else
    xvfb-run -a mono example/bin/Debug/net48/Example.exe "${@:2}"
  fi
  ;;
*)
  sed -n '2,3p' "$0"
  exit 2
  ;;
esac

#!/usr/bin/env bash
# Builds the whole solution, then runs the net10.0 tests (dotnet test) and the
# net48 tests of RenvaLin Manager (xunit console runner under Mono and Xvfb).
# Every test runs with HOME and the XDG folders in a temporary profile.
set -uo pipefail
cd "$(dirname "$0")/.."

dotnet build RenvaLin.sln -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner=${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

export NUGET_PACKAGES="$packages"
profile=$(mktemp -d)
export HOME="$profile" XDG_CONFIG_HOME="$profile/.config" XDG_DATA_HOME="$profile/.local/share"
export DOTNET_CLI_HOME="$profile" DOTNET_NOLOGO=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1
log=$(mktemp)

dotnet test tests/Evtavan.Tests --no-build -nologo 2>&1 | tee -a "$log"
net10=${PIPESTATUS[0]}

xvfb-run -a -s "-screen 0 1280x800x24" \
    mono "$runner" tests/RenvaLinManager.Tests/bin/Debug/net48/RenvaLinManager.Tests.dll -noshadow 2>&1 | tee -a "$log"
net48=${PIPESTATUS[0]}

# Closing line: the sums of dotnet test's "Passed!/Failed! - Failed: F, Passed: P" lines
# and xunit.console's "Total: T, Errors: E, Failed: F" line.
read -r passed failed < <(awk '
    /^(Passed|Failed)! / { for (i = 1; i <= NF; i++) { if ($i == "Failed:") f += $(i+1); if ($i == "Passed:") p += $(i+1) } }
    /Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+/ { for (i = 1; i <= NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Errors:") e = $(i+1); if ($i == "Failed:") x = $(i+1) }
        gsub(",", "", t); gsub(",", "", e); gsub(",", "", x); p += t - x; f += e + x }
    END { print p + 0, f + 0 }' "$log")
echo "tests: $passed passed, $failed failed"
[ "$net10" -eq 0 ] && [ "$net48" -eq 0 ]

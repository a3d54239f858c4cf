#!/usr/bin/env bash
# Builds the program and the device installer's stand-in, then runs the built program as a user
# does: in a temporary driver folder as its current directory, under mono with MONO_IOMAP=all.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/WUDriverInstallWrapper.csproj" -nologo -v q || exit 1
make -s -C "$root/stubs" || exit 1
exe=$root/bin/Debug/net48/WUDriverInstallWrapper.exe
parent='PCI\VEN_8086&DEV_1234'

# run ARG...: starts the program with the README's command; sets $out and $rc.
run() {
    out=$(SETUPAPI_DEVICES=devices.txt LD_LIBRARY_PATH="$root/stubs" LD_PRELOAD=libkernel32.so \
          MONO_IOMAP=all mono "$exe" "$@" 2>&1)
    rc=$?
}

fail() { echo "    $*"; return 1; }

# expect CODE [TEXT]: the last run exited with CODE, as a Linux shell sees it, and printed TEXT.
expect() {
    [ "$rc" = $(($1 % 256)) ] || fail "exit $rc, expected $1 ($(($1 % 256))): $out" || return 1
    [ -z "${2-}" ] || grep -qF -- "$2" <<<"$out" || fail "no '$2' in: $out"
}

# has_line FILE LINE: FILE holds LINE whole.
has_line() { grep -qxF -- "$2" "$1" || fail "no '$2' in $1: $(cat "$1")"; }

# driver_folder FLAGS CHILD...: the config, net.inf naming the parent, audio.inf naming
# HDAUDIO\FUNC_01, and a device list holding the parent and HDAUDIO\FUNC_01.
driver_folder() {
    local flags=$1 child
    shift
    {
        echo "<Root><Common><ParentDeviceInstallFlags>$flags</ParentDeviceInstallFlags></Common><ChildDevices>"
        for child; do echo "<Device HardwareID=\"$child\" Flags=\"0\"/>"; done
        echo "</ChildDevices></Root>"
    } > WUDriverInstallWrapper.xml
    printf '[Strings]\nid="%s"\n' "$parent" > net.inf
    printf '[Strings]\nid="%s"\n' 'hdaudio\func_01' > audio.inf
    printf '%s\n' "$parent" 'HDAUDIO\FUNC_01' > devices.txt
}

test_start_up_checks() {
    run "$parent"; expect 1000 'Error: Unable to find .\WUDriverInstallWrapper.xml' || return
    echo '<Root/>' > WUDriverInstallWrapper.xml
    run; expect 1001 'Error: Bad command line parameter' || return
    run "$parent" other; expect 1001 || return
    echo '<Root>' > WUDriverInstallWrapper.xml
    run "$parent"; expect 1002 'Error: Unable to load .\WUDriverInstallWrapper.xml'
}

test_parent_is_updated_with_the_inf_that_applies() {
    driver_folder none
    run "$parent"; expect 0 'INF does not apply to driver' || return
    has_line devices.txt "$parent	net.inf"
}

test_present_child_is_updated_and_absent_child_reported() {
    driver_folder 0 'HDAUDIO\FUNC_01' 'USB\VID_0000'
    run "$parent"; expect 0 'HardwareID USB\VID_0000 is not available on system' || return
    has_line devices.txt 'HDAUDIO\FUNC_01	audio.inf'
}

test_absent_parent_stops_before_the_children() {
    driver_folder 0 'HDAUDIO\FUNC_01'
    run 'PCI\VEN_DEAD&DEV_0000'; expect 1003 'Error:  ERROR_NO_SUCH_DEVINST' || return
    ! grep -qF 'HDAUDIO' <<<"$out" || fail "a child was tried: $out"
}

test_other_parent_failure_is_reported_with_its_code() {
    driver_folder 8
    run "$parent"; expect 1004 'Error:  ERROR 000003ec'
}

passed=0 failed=0
for test in $(compgen -A function test_); do
    dir=$(mktemp -d)
    if (cd "$dir" && $test); then
        passed=$((passed + 1)); echo "ok   $test"
    else
        failed=$((failed + 1)); echo "FAIL $test"
    fi
    rm -rf "$dir"
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]

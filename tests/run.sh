#!/usr/bin/env bash
# Builds the program, then runs it as the README starts it, on device tables and mute files
# written here, against the stand-ins of stubs/.
set -u
cd "$(dirname "$0")/.."
dotnet build -nologo -v q USB_8C2D.csproj || exit 1
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
usb=36fc9e60-c465-11cf-8056-444553540000
passed=0 failed=0

# Runs the program on the table given on stdin; sets status and out (the stand-ins' lines and errors).
run() {
  cat > "$work/devices.txt"
  echo 0 > "$work/mute.txt"
  out=$(SETUPAPI_DEVICES="$work/devices.txt" AUDIO_MUTE_FILE="$work/mute.txt" \
    timeout 60 xvfb-run -a mono bin/Debug/net48/USB_8C2D.exe 2>&1)
  status=$?
}

check() {
  if [ "$2" = ok ]; then passed=$((passed + 1)); echo "PASS $1"
  else failed=$((failed + 1)); echo "FAIL $1"; printf '%s\n' "exit $status" "$out"; fi
}

# The job: mute, the first USB 8C2D controller disabled then enabled, the mute state put back.
# A hardware-ID list longer than the first 512-byte buffer is read whole.
long=$(printf 'USB\\VID_0BDA&PID_5801&REV_44%02d&MI_00,' $(seq 10 20))
run <<TABLE
$usb started -
$usb started ${long%,}
$usb started PCI\\VEN_8086&DEV_8C26&SUBSYS_05CA1028,PCI\\VEN_8086&DEV_8C26
4d36e97d-e325-11ce-bfc1-08002be10318 started PCI\\VEN_8086&DEV_8C2D&SUBSYS_00000000
$usb started PCI\\VEN_8086&DEV_8C2D&SUBSYS_05CA1028,PCI\\VEN_8086&DEV_8C2D
$usb started PCI\\VEN_8086&DEV_8C2D&SUBSYS_11111111,PCI\\VEN_8086&DEV_8C2D
TABLE
expected='AudioControlDLL: mute 1
setupapi: PCI\VEN_8086&DEV_8C2D&SUBSYS_05CA1028 disabled
setupapi: PCI\VEN_8086&DEV_8C2D&SUBSYS_05CA1028 enabled
AudioControlDLL: mute 0'
[ $status -eq 0 ] && [ "$(grep -E '^(AudioControlDLL|setupapi):' <<< "$out")" = "$expected" ] \
  && [ "$(cat "$work/mute.txt")" = 0 ] && r=ok || r=no
check "the job toggles the first USB 8C2D controller under mute" $r

# No USB-class 8C2D device: the program stops with its own error, changes no device and puts
# the mute state back.
run <<TABLE
$usb started PCI\\VEN_8086&DEV_8C26&SUBSYS_05CA1028
4d36e97d-e325-11ce-bfc1-08002be10318 started PCI\\VEN_8086&DEV_8C2D&SUBSYS_00000000
TABLE
[ $status -ne 0 ] && grep -qF '(Code 851967): No device found matching filter.' <<< "$out" \
  && ! grep -q '^setupapi:' <<< "$out" && [ "$(cat "$work/mute.txt")" = 0 ] && r=ok || r=no
check "no matching device stops with code 851967" $r

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]

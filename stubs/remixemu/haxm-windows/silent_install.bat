#!/bin/sh
# Stand-in for the Intel HAXM silent installer.
# -v: prints the installed version and exits 0, or exits 1 while none is installed.
# -m MB: installs and exits 0; HAXM_STUB=verbose makes it print a long progress log first,
#        HAXM_STUB=fail makes it fail (exit 1, errors in haxm_silent_run.log),
#        HAXM_STUB=reboot makes it ask for a reboot (exit 2).
# -c: exits 0 where the CPU flags (of /proc/cpuinfo, or of the file STUB_CPUINFO names) show virtualization, else 1.
cd "$(dirname "$0")"
case "$1" in
-v)
    [ -f installed_version ] && cat installed_version ;;
-m)
    [ "$HAXM_STUB" = verbose ] && seq -f "installing step %g" 20000
    if [ "$HAXM_STUB" = fail ]; then
        printf '== HAXM silent installation log ==\nThis computer does not support Intel VT-x.\nHAXM cannot be installed.\n' > haxm_silent_run.log
        exit 1
    fi
    echo 7.6.5 > installed_version
    printf '== HAXM silent installation log ==\nIntel HAXM 7.6.5 installed, %s MB of memory set aside.\n' "$2" > haxm_silent_run.log
    [ "$HAXM_STUB" = reboot ] && exit 2
    exit 0 ;;
-c)
    grep -qwE 'vmx|svm' "${STUB_CPUINFO:-/proc/cpuinfo}" ;;
esac

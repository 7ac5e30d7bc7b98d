#!/bin/sh
# Starts CyveVo.exe under Mono with the Windows stand-in: backslash paths through MONO_IOMAP,
# kernel32 preloaded, user32 and ole32 on the library path, and Xvfb where there is no display.
# The arguments are passed on. CYVEVO_BIN names another build folder (default bin/Debug/net48).
bin=${CYVEVO_BIN:-$(cd "$(dirname "$0")/.." && pwd)/bin/Debug/net48}
export MONO_IOMAP=all
export LD_PRELOAD="$bin/libkernel32.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a mono "$bin/CyveVo.exe" "$@"; fi
exec mono "$bin/CyveVo.exe" "$@"

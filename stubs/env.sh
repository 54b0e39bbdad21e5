# Sourced by stubs/start.sh and the test command: the Windows host's stand-ins for Mono.
#  - libuser32.so (stubs/user32.c) is found beside the build's exe, and through LD_LIBRARY_PATH by
#    a copy of the exe that stands alone (an installed one);
#  - gdi32's AddFontMemResourceEx is mapped to it in a copy of Mono's own config (MONO_CONFIG);
#  - stubs/ is on the PATH for cmd.exe (the uninstall clean-up).
STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
BIN="$STUBS/../src/bin/Debug/net48"
BIN="$(cd "$BIN" && pwd)"
export PATH="$STUBS:$PATH" LD_LIBRARY_PATH="$BIN${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
sed "s|</configuration>|<dllmap dll=\"gdi32.dll\"><dllentry dll=\"$BIN/libuser32.so\" name=\"AddFontMemResourceEx\" target=\"AddFontMemResourceEx\"/></dllmap></configuration>|" \
  /etc/mono/config > "$BIN/mono.config"
export MONO_CONFIG="$BIN/mono.config"

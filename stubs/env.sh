# Sourced by stubs/start.sh and the test command: the Windows host's stand-ins for Mono.
#  - libuser32.so (stubs/user32.c) is found beside the build's exe, and through LD_LIBRARY_PATH by
#    a copy of the exe that stands alone (an installed one);
#  - gdi32's AddFontMemResourceEx is mapped to it in a copy of Mono's own config (MONO_CONFIG);
#  - so are libgdiplus's GdipGetFontCollectionFamilyList and GdipDrawImageRectRectI (see
#    user32.c), and fontconfig is given src/font, for the Silkscreen faces and the 9-slice art;
#  - stubs/ is on the PATH for cmd.exe (the uninstall clean-up).
STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
BIN="$STUBS/../src/bin/Debug/net48"
BIN="$(cd "$BIN" && pwd)"
export PATH="$STUBS:$PATH" LD_LIBRARY_PATH="$BIN${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
entry() { echo "<dllentry dll=\"$BIN/libuser32.so\" name=\"$1\" target=\"$1\"/>"; }
map="<dllmap dll=\"gdi32.dll\">$(entry AddFontMemResourceEx)</dllmap><dllmap dll=\"gdiplus\" target=\"libgdiplus.so.0\">"
map+=$(entry GdipGetFontCollectionFamilyList)$(entry GdipDrawImageRectRectI)
# Put first, so that the libraries' own maps (read later, and so looked up earlier) still name
# the library for every other entry.
sed "s|<configuration>|<configuration>$map</dllmap>|" /etc/mono/config > "$BIN/mono.config"
printf '<fontconfig><include ignore_missing="yes">/etc/fonts/fonts.conf</include><dir>%s</dir></fontconfig>\n' \
  "$(cd "$STUBS/../src/font" && pwd)" > "$BIN/fonts.conf"
export MONO_CONFIG="$BIN/mono.config" FONTCONFIG_FILE="$BIN/fonts.conf"

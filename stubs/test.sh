#!/usr/bin/env bash
# The README's test command: builds the launcher and the stand-ins and runs the tests under Mono,
# inside Xvfb when there is no display (the start test takes a screenshot).
set -euo pipefail
cd "$(dirname "$0")/.."
for project in src stubs/Server stubs/Game; do dotnet build -nologo -v q "$project"; done
source stubs/env.sh
if [ -n "${DISPLAY:-}" ]; then dotnet test tests; else xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests; fi

#!/usr/bin/env bash
# Builds LanvaNo, puts the client core stand-in (stubs/ClientCore) beside it as LanvaNo.exe and
# starts the window under Mono, with the service stand-in (stubs/service) on 127.0.0.1.
# Run as root: the service setup adds hosts entries and trusts a local CA. Arguments are passed on
# to the program (for example --preview-ui).
set -euo pipefail
cd "$(dirname "$0")"

bash stubs/service/start-server.sh
dotnet build src/LanvaNo.GUI.csproj -c Release -o build/app -nologo -v quiet
dotnet build stubs/ClientCore/LanvaNo.ClientCore.csproj -c Release -o build/app -nologo -v quiet

if [ -n "${DISPLAY:-}" ]; then
    exec mono build/app/LanvaNo.GUI.exe "$@"
else
    exec xvfb-run -a -s "-screen 0 1280x1024x24" mono build/app/LanvaNo.GUI.exe "$@"
fi

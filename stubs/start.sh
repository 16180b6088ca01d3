#!/bin/bash
# The README's start command: builds the add-in and the stand-ins, signs the demo setups
# (stubs/pki, signing time now), starts the release service stand-in on 127.0.0.1:8787 with the
# releases of stubs/run (copied from stubs/demo; edit stubs/run/releases.json while it runs),
# and runs the host stand-in, which loads the add-in. Arguments go to the host as settings.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/LimeHost/LimeHost.csproj -nologo -v q -clp:ErrorsOnly
out=stubs/LimeHost/bin/Debug/net48
rm -rf stubs/run && mkdir -p stubs/run/launcher
cp stubs/demo/releases.json stubs/run/
for file in $(grep -o '"setup-[^"]*"' stubs/run/releases.json | tr -d '"'); do
  osslsigncode sign -certs stubs/pki/signer.pem -key stubs/pki/signer.key \
    -TSA-certs stubs/pki/tsa.pem -TSA-key stubs/pki/tsa.key -TSA-time "$(date +%s)" \
    -in "$out/UpdateLauncher.exe" -out "stubs/run/$file" > /dev/null
done
cp "$out/UpdateLauncher.exe" stubs/run/launcher/
export WINTRUST_STUB_CAFILE="$PWD/stubs/pki/ca.pem"
export MSI_STUB_INSTALL_DIR="$PWD/stubs/run/launcher"
mono "$out/ReleaseService.exe" stubs/run 8787 &
service=$!
trap 'kill $service' EXIT
sleep 1
mono "$out/LimeHost.exe" stubs/demo/host.settings "$@"

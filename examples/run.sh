#!/usr/bin/env bash
# Builds the library, the stand-in (stubs/PortalStub) and the example, starts the stand-in on
# 127.0.0.1:18089 (the port of E_InvoiceApiSetting.json) and runs the example on sample_invoice.json.
set -eu
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build stubs/PortalStub/PortalStub.csproj -nologo -v q
dotnet build examples/Example.csproj -nologo -v q
mono stubs/PortalStub/bin/Debug/net48/PortalStub.exe 18089 &
stub=$!
trap 'kill $stub' EXIT
for i in $(seq 100); do (echo >/dev/tcp/127.0.0.1/18089) 2>/dev/null && break; sleep 0.2; done
cd examples/bin/Debug/net48
mono Example.exe "${1:-sample_invoice.json}"

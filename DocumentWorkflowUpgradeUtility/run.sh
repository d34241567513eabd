#!/bin/bash
# Starts the upgrade tool (DocumentWorkflowUpgradeUtility) on the stand-ins: builds it and the SSInterface.exe stand-in, makes the folder the
# registry names (ApLoc and WebLoc: bin/Debug/net48/GlobalSearch, holding SSInterface.exe; SQLServer: the SQL
# Server stand-in) in Mono's registry folder bin/Debug/net48/registry, and runs the tool (under Xvfb when there
# is no display).
set -e
cd "$(dirname "$0")"
dotnet build -v q --nologo DocumentWorkflowUpgradeUtility.csproj
dotnet build -v q --nologo ../stubs/SSInterface/SSInterface.csproj
out="$PWD/bin/Debug/net48"
mkdir -p "$out/GlobalSearch/bin" "$out/registry/LocalMachine/software/ixretix/globalsearch"
cp ../stubs/SSInterface/bin/Debug/net48/SSInterface.exe "$out/GlobalSearch/"
cat > "$out/registry/LocalMachine/software/ixretix/globalsearch/values.xml" <<XML
<values>
<value name="ApLoc" type="string">$out/GlobalSearch</value>
<value name="WebLoc" type="string">$out/GlobalSearch/</value>
<value name="SQLServer" type="string">127.0.0.1,1433</value>
</values>
XML
cd "$out"
export MONO_REGISTRY_PATH="$out/registry" MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then exec mono DocumentWorkflowUpgradeUtility.exe; else exec xvfb-run -a mono DocumentWorkflowUpgradeUtility.exe; fi

#!/usr/bin/env bash
# Builds the example, starts the SQL Server stand-in on 127.0.0.1:14330 with replies.txt, runs
# the example, stops the stand-in by its process id, and prints the stand-in's log: what the
# library sent.
set -euo pipefail
cd "$(dirname "$0")/.."
# No APM server runs here: the agent only reports what it could not send, and at exit.
export ELASTIC_APM_LOG_LEVEL="${ELASTIC_APM_LOG_LEVEL:-Critical}"

dotnet build examples/EvraNix.Example/EvraNix.Example.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/SqlServerStandIn/SqlServerStandIn.csproj -nologo -v q -clp:ErrorsOnly

log=$(mktemp)
mono stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe 14330 examples/replies.txt > "$log" 2>&1 &
standin=$!
trap 'kill $standin 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 50); do grep -q listening "$log" && break; sleep 0.2; done

mono examples/EvraNix.Example/bin/Debug/net48/EvraNix.Example.exe

echo
echo "--- SQL Server stand-in log: what the library sent"
cat "$log"

#!/bin/bash
# Builds and starts the stand-ins on 127.0.0.1 in the background (each only if its port is free).
# Their process ids go to stubs/.pids; `bash stubs/stop.sh` stops them.
set -e
cd "$(dirname "$0")"
start()
{
    local name=$1 port=$2 dll=$3
    if (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
        echo "$name: port $port already answers"
        return
    fi
    dotnet build -v q --nologo "$name" >/dev/null
    nohup dotnet "$name/bin/Debug/net10.0/$dll" "$port" >"/tmp/standin-$name.log" 2>&1 &
    echo $! >> .pids
    for i in $(seq 1 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && { echo "$name: listening on 127.0.0.1:$port"; return; }
        sleep 0.2
    done
    echo "$name: did not start (see /tmp/standin-$name.log)"; exit 1
}
start MongoDB 27017 MongoDB.StandIn.dll
start IxretixApi 5080 IxretixApiStandIn.dll
start SqlServer 1433 SqlServerStandIn.dll
start Smtp 2525 SmtpSink.dll

#!/usr/bin/env bash
# Starts the program: builds the device program (with the app) and the PBX stand-in when needed, starts the
# stand-in on 127.0.0.1:$PBX_PORT (8090) unless one already listens there, and runs the app on the device with
# the stand-in as its proxy. Commands come from standard input (typed, or a file).
# Usage: ./start.sh [DATADIR] [< commands.txt]
set -e
cd "$(dirname "$0")"
port=${PBX_PORT:-8090}
dotnet build -nologo -v q stubs/Android/Device -o out/device >/dev/null
dotnet build -nologo -v q stubs/Wx3Server -o out/pbx >/dev/null
stubs/Wx3Server/make-cert.sh out/cert >/dev/null   # a new certificate, trusted by Mono (the last one synced wins)
if ! (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then
    mono out/pbx/Wx3Server.exe $port out/pbx/pbx.json out/cert/mobileapp.example.p12 > out/pbx.log 2>&1 &
    trap "kill $! 2>/dev/null" EXIT
    sleep 1
fi
http_proxy=http://127.0.0.1:$port mono out/device/Device.exe "${1:-out/data}"

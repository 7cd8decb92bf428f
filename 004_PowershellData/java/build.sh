#!/usr/bin/env bash
# Builds the Java program and its native bridge into the given output folder (004's build output).
set -e
out=$(cd "$1" && pwd)
here=$(cd "$(dirname "$0")" && pwd)
java_home=$(dirname "$(dirname "$(readlink -f "$(command -v javac)")")")
pack=$(ls -d "$(dirname "$(readlink -f "$(command -v dotnet)")")"/packs/Microsoft.NETCore.App.Host.*/*/runtimes/*/native | sort -V | tail -n 1)
gcc -shared -fPIC -O2 -o "$out/libpsbridge.so" "$here/bridge.c" -I"$java_home/include" -I"$java_home/include/linux" -I"$pack" \
    "$pack/libnethost.a" -ldl -Wl,-rpath,'$ORIGIN'
javac -d "$out" "$here/Bridge.java"

#!/bin/bash
# Installs the Debian packages the project needs when they are missing, builds everything, starts the
# stand-in bridges and runs all the tests.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-devel mosquitto mosquitto-clients; do
    dpkg -s "$package" > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build src -nologo
dotnet build examples -nologo
bash stubs/start-bridges.sh
dotnet test tests -nologo

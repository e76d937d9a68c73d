#!/usr/bin/env bash
# Builds the service, starts the private MariaDB and runs Storage.exe under Mono
# at each address of appSettings ServiceUrl (http://127.0.0.1:8080/ and :8081/) until it is stopped.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src/Storage.csproj
bash scripts/db.sh start
cd src/bin/Debug/net48
mkdir -p App_Data/index/respaldos App_Data/xsd
exec mono Storage.exe

#!/usr/bin/env bash
# Lays out the desktop launcher's folder as the launcher expects it: DravaZoDesktop with wwwroot/ and
# DravaZo.png, the proxy as proxy/DravaZo.DesktopProxy and the backend as backend/DravaZoDesktopServer.
# Usage: bash publish.sh [output folder, default publish/DravaZoDesktop]
set -euo pipefail
cd "$(dirname "$0")"
out="$(realpath -m "${1:-publish/DravaZoDesktop}")"
dotnet publish 010_part/DravaZo.Desktop.csproj -c Release -o "$out"
dotnet publish 002_part/DravaZo.DesktopProxy.csproj -c Release -o "$out/proxy"
dotnet publish 003_IntegrationHostServer/IntegrationHostServer.csproj -c Release -o "$out/backend"

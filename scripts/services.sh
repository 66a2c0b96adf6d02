#!/bin/bash
# Starts what the tests and the service need, where it is not running yet: MariaDB (as root, over its local
# socket) and the gateway stand-in (stubs/Gateways) on 127.0.0.1:8089.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! mysqladmin ping --silent 2>/dev/null; then
	service mariadb start >/dev/null
fi

if ! (exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null; then
	dotnet build stubs/Gateways/Gateways.csproj -v q -nologo >/dev/null
	nohup mono stubs/Gateways/bin/Debug/net48/Gateways.exe 8089 >/dev/null 2>&1 &
	for _ in $(seq 50); do
		(exec 3<>/dev/tcp/127.0.0.1/8089) 2>/dev/null && break
		sleep 0.2
	done
fi

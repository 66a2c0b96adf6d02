#!/bin/bash
# Builds everything and runs all tests: starts MariaDB and the gateway stand-in first; each test creates its own
# databases from db/.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/services.sh
xvfb-run -a dotnet test PaymentProcessing.sln

#!/bin/bash
# Starts the EFT service for one pass. The first time, it creates the master database eft_master
# listing one company, eft_demo, made from db/company.sql and db/demo.sql.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/services.sh
if ! mysql -u root -e "USE eft_master" 2>/dev/null; then
	db/create.sh company eft_demo
	mysql -u root eft_demo < db/demo.sql
	db/create.sh master eft_master
	mysql -u root eft_master -e "INSERT INTO Company (CompanyName, ComputerName, DataSource) VALUES ('Demo company', 'localhost', 'eft_demo')"
fi
dotnet build service/PaymentProcessing.Service.csproj -v q -nologo
cd service/bin/Debug/net48
mono PaymentProcessing.Service.exe

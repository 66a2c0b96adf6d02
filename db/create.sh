#!/bin/bash
# Creates (drops and re-creates) a database from the schema files next to this script, as the
# local root user over the socket.
#   db/create.sh master DBNAME     the master database (master.sql)
#   db/create.sh company DBNAME    a company database (company.sql)
set -e

dir="$(cd "$(dirname "$0")" && pwd)"
kind="$1"
name="$2"

if [ -z "$name" ] || [ ! -f "$dir/$kind.sql" ]; then
	echo "usage: $0 master|company DBNAME" >&2
	exit 2
fi

mysql -u root -e "DROP DATABASE IF EXISTS \`$name\`; CREATE DATABASE \`$name\` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;"
mysql -u root "$name" < "$dir/$kind.sql"

#!/usr/bin/env bash
# Builds the service and starts its parts on 127.0.0.1, each unless it already runs: MariaDB with the schema,
# the SQL Server stand-in (port 1433), the mail server (2525, Maildir /tmp/calralin/mail), mono-fastcgi-server4
# (9000) and nginx (8080). "./start.sh" then stays until Ctrl-C; "./start.sh test" loads the tests' rows and runs them.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
listening() { (: </dev/tcp/127.0.0.1/$1) 2>/dev/null; }
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mkdir -p /tmp/calralin/xml
dotnet build src -v q -nologo
dotnet build stubs/SqlServer -v q -nologo -o /tmp/calralin/SqlServer
service mariadb start
mariadb < db/Calralin.sql
listening 1433 || { dotnet /tmp/calralin/SqlServer/SqlServer.dll 1433 \
  "Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=calralin;Password=calralin;Database=calralin" >/tmp/calralin/sql.log 2>&1 & }
listening 2525 || { /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox /tmp/calralin/mail >/tmp/calralin/smtp.log 2>&1 & }
listening 9000 || { fastcgi-mono-server4 --applications=/:"$PWD/src" --socket=tcp:127.0.0.1:9000 >/tmp/calralin/host.log 2>&1 & }
listening 8080 || { nginx -c "$PWD/nginx.conf" -p "$PWD/" >/tmp/calralin/nginx.log 2>&1 & }
for port in 1433 2525 9000 8080; do
  for i in $(seq 60); do listening $port && break; sleep 1; done
  listening $port || { echo "nothing answers on port $port; see /tmp/calralin/*.log" >&2; exit 1; }
done
if [ "$1" = test ]; then
  mariadb < tests/data.sql
  dotnet test tests
else
  echo "http://127.0.0.1:8080/CalralinWebService.asmx"
  wait
fi

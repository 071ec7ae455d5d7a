#!/usr/bin/env bash
# Builds RalbeTo Forums and starts it on http://127.0.0.1/ with everything it needs beside it:
#   the SQL Server stand-in (stubs/SqlServer) with a login and an empty database for the installer to pick,
#   an SMTP server (python3-aiosmtpd, mail kept in a maildir),
#   fastcgi-mono-server4 serving the web root and the vendor service stand-ins (stubs/vendor) under /webservices,
#   nginx on 127.0.0.1:80 with a config file of its own (in the run folder, not /etc).
# A missing web.config is written by the product's own custom action (GenerateConfigFile) from its template.
# Runtime data (databases, mail, contact messages, logs, run files) goes to data/ (git-ignored) or $RALBETO_DATA.
# Ctrl-C stops everything this script started.
#
# Settings (environment): RALBETO_DATA, SQL_PORT (1433), SQL_USER (ralbeto), SQL_PASSWORD (ralbeto),
# SQL_DATABASE (RalbeToForums), SMTP_PORT (25).
set -euo pipefail
cd "$(dirname "$0")"
repo=$(pwd)
web="$repo/RalbeToForums/src"
vendor="$repo/stubs/vendor"
data=${RALBETO_DATA:-$repo/data}
mkdir -p "$data"
data=$(cd "$data" && pwd)
run="$data/run"
logs="$data/logs"
sql_port=${SQL_PORT:-1433}
sql_user=${SQL_USER:-ralbeto}
sql_password=${SQL_PASSWORD:-ralbeto}
sql_database=${SQL_DATABASE:-RalbeToForums}
smtp_port=${SMTP_PORT:-25}
export RALBETO_DATA="$data"
export MONO_IOMAP=all

dotnet build RalbeTo.sln
mkdir -p "$run" "$logs" "$data/sql" "$data/mail/cur" "$data/mail/new" "$data/mail/tmp"

# web.config: the MSI custom action GenerateConfigFile writes it into TARGETDIR from its embedded template.
# Mono's installutil cannot hand it TARGETDIR (it gives installers no InstallContext), so the action is run
# here the way the MSI runs it: with an InstallContext whose TARGETDIR is the web root.
if [ ! -f "$web/web.config" ]; then
	(cd "$web/bin" && csharp -r:RalbeTo.Forums.dll -r:System.Configuration.Install -e '
		var action = new RalbeTo.Forums.Deployment.GenerateConfigFile();
		action.Context = new System.Configuration.Install.InstallContext();
		action.Context.Parameters["TARGETDIR"] = "'"$web/"'";
		action.Install(new System.Collections.Hashtable());')
	[ -f "$web/web.config" ] || { echo "GenerateConfigFile did not write $web/web.config" >&2; exit 1; }
	echo "Wrote $web/web.config"
fi

pids=()
stop() {
	trap - EXIT INT TERM
	echo "Stopping..."
	for pid in "${pids[@]}"; do
		kill "$pid" 2>/dev/null || true
	done
	wait 2>/dev/null || true
}
trap stop EXIT
trap 'exit 130' INT TERM

# Waits until something accepts connections on 127.0.0.1:$1, or fails after 60 s.
await_port() {
	for _ in $(seq 1 120); do
		if (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; then
			return 0
		fi
		sleep 0.5
	done
	echo "$2 did not start listening on 127.0.0.1:$1 (see $logs)" >&2
	exit 1
}

# SQL Server stand-in
sqlserver=$(ls "$repo"/stubs/SqlServer/bin/*/net*/SqlServer.dll 2>/dev/null | head -n 1 || true)
[ -n "$sqlserver" ] || { echo "stubs/SqlServer is not built (dotnet build RalbeTo.sln)" >&2; exit 1; }
setsid dotnet "$sqlserver" --address 127.0.0.1 --port "$sql_port" --data "$data/sql" \
	--user "$sql_user" --password "$sql_password" --database "$sql_database" >"$logs/sqlserver.log" 2>&1 &
pids+=($!)

# SMTP server (Debian's python3-aiosmtpd); the pyenv or venv python3 on PATH may not have it
python=/usr/bin/python3
[ -x "$python" ] || python=python3
setsid "$python" -m aiosmtpd -n -l "127.0.0.1:$smtp_port" -c aiosmtpd.handlers.Mailbox "$data/mail" >"$logs/smtp.log" 2>&1 &
pids+=($!)

# ASP.NET under Mono
rm -f "$run/fastcgi.sock"
setsid fastcgi-mono-server4 --applications="/:$web,/webservices:$vendor" --socket="unix:$run/fastcgi.sock" \
	--logfile="$logs/fastcgi.log" --loglevels=Standard >"$logs/fastcgi.out" 2>&1 &
pids+=($!)

# nginx in front of it
cat >"$run/nginx.conf" <<EOF
daemon off;
worker_processes 1;
$( [ "$(id -u)" = 0 ] && echo "user root root;" )
pid $run/nginx.pid;
error_log $logs/nginx-error.log;
events {
	worker_connections 256;
}
http {
	include /etc/nginx/mime.types;
	access_log $logs/nginx-access.log;
	client_body_temp_path $run/client_body;
	fastcgi_temp_path $run/fastcgi_temp;
	proxy_temp_path $run/proxy_temp;
	client_max_body_size 20m;
	server {
		listen 127.0.0.1:80;
		server_name 127.0.0.1 localhost;
		root $web;
		rewrite ^/$ /index.aspx last;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass unix:$run/fastcgi.sock;
		}
		location /webservices/ {
			alias $vendor/;
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$request_filename;
			fastcgi_param PATH_INFO "";
			fastcgi_pass unix:$run/fastcgi.sock;
		}
	}
}
EOF
setsid nginx -p "$run" -c "$run/nginx.conf" -e "$logs/nginx-error.log" >"$logs/nginx.out" 2>&1 &
pids+=($!)

await_port "$sql_port" "The SQL Server stand-in"
await_port "$smtp_port" "The SMTP server"
await_port 80 "nginx"
for _ in $(seq 1 60); do [ -S "$run/fastcgi.sock" ] && break; sleep 0.5; done
[ -S "$run/fastcgi.sock" ] || { echo "fastcgi-mono-server4 did not start (see $logs)" >&2; exit 1; }

cat <<EOF

RalbeTo Forums: http://127.0.0.1/
  SQL Server stand-in: server 127.0.0.1,$sql_port  login $sql_user  password $sql_password  database $sql_database
  SMTP server:         127.0.0.1:$smtp_port, mail in $data/mail
  Vendor stand-ins:    http://127.0.0.1/webservices/KeyService.asmx, http://127.0.0.1/webservices/MessageService.asmx
  Logs:                $logs
Press Ctrl-C to stop.
EOF

# Runs until Ctrl-C, or until one of the services ends by itself. (The services run in sessions of their own,
# so Ctrl-C reaches this script alone, which then stops them.)
set +e
wait -n "${pids[@]}"
echo "A service ended by itself (see $logs)." >&2
exit 1

#!/usr/bin/env bash
# Dựng, chạy các bản thay thế cho test (SQL Server ở cổng 14330 với CSDL trong một thư mục tạm, máy chủ
# thư ở cổng 587 với thư trong thư mục đó) rồi chạy test.
source "$(dirname "${BASH_SOURCE[0]}")/setup.sh"

export DONGBO_TEST_SQL_PORT=14330
export DONGBO_TEST_SQL_DATA="$(mktemp -d)"
sqlite3 "$DONGBO_TEST_SQL_DATA/template.sqlite" < "$ROOT/db/schema.sql"
mono "$RUN/stubs/SqlServerStub.exe" "$DONGBO_TEST_SQL_DATA" "$DONGBO_TEST_SQL_PORT" > "$DONGBO_TEST_SQL_DATA/stub.log" 2>&1 &
SQL_PID=$!; SMTP_PID=
trap 'kill $SQL_PID $SMTP_PID 2>/dev/null' EXIT
if port_open 587; then
    echo "port 587 is taken (the start command's mail stand-in?): stop it first" >&2
    exit 1
fi
export DONGBO_TEST_MAIL="$DONGBO_TEST_SQL_DATA/mail"
mono "$RUN/stubs/SmtpStub.exe" "$DONGBO_TEST_MAIL" "$CERTS/localhost.pfx" 587 > "$DONGBO_TEST_SQL_DATA/smtp.log" 2>&1 &
SMTP_PID=$!
wait_port "$DONGBO_TEST_SQL_PORT"
wait_port 587

dotnet test "$ROOT/tests/DongBoDuLieu.Tests/DongBoDuLieu.Tests.csproj" -c Release -nologo "$@"

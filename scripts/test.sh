#!/usr/bin/env bash
# Dựng, chạy bản thay thế SQL Server cho các test (cổng 14330, CSDL trong một thư mục tạm) và chạy test.
source "$(dirname "${BASH_SOURCE[0]}")/setup.sh"

export DONGBO_TEST_SQL_PORT=14330
export DONGBO_TEST_SQL_DATA="$(mktemp -d)"
sqlite3 "$DONGBO_TEST_SQL_DATA/template.sqlite" < "$ROOT/db/schema.sql"
mono "$RUN/stubs/SqlServerStub.exe" "$DONGBO_TEST_SQL_DATA" "$DONGBO_TEST_SQL_PORT" > "$DONGBO_TEST_SQL_DATA/stub.log" 2>&1 &
SQL_PID=$!
trap 'kill $SQL_PID 2>/dev/null' EXIT
wait_port "$DONGBO_TEST_SQL_PORT"

dotnet test "$ROOT/tests/DongBoDuLieu.Tests/DongBoDuLieu.Tests.csproj" -c Release -nologo "$@"

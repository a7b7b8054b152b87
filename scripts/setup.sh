#!/usr/bin/env bash
# Dùng chung cho scripts/start.sh và scripts/test.sh: cài những gói còn thiếu (Debian), dựng chương
# trình vào run/ và các bản thay thế trong stubs/ vào run/stubs/, rồi mở màn hình ảo cho biểu tượng khay.
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/run"

need=()
command -v mcs >/dev/null || need+=(mono-complete)
command -v mono-service >/dev/null || need+=(mono-4.0-service)
command -v Xvfb >/dev/null || need+=(xvfb)
command -v trayer >/dev/null || need+=(trayer)
command -v sqlite3 >/dev/null || need+=(sqlite3)
command -v busybox >/dev/null || need+=(busybox)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi

dotnet build "$ROOT/src/DongBoDuLieu.csproj" -c Release -o "$RUN" -nologo -v q
mkdir -p "$RUN/stubs"
mcs -nologo -out:"$RUN/stubs/SqlServerStub.exe" -r:System.Data -r:Mono.Data.Sqlite "$ROOT/stubs/SqlServerStub.cs"
mcs -nologo -out:"$RUN/stubs/SmtpStub.exe" "$ROOT/stubs/SmtpStub.cs"

# Chứng chỉ cho bản thay thế máy chủ thư: một CA riêng (được Mono tin qua cert-sync) ký cho localhost;
# tên CA mang thời điểm tạo để CA của một lần dựng khác trong kho tin cậy của Mono không bị nhầm với nó
CERTS="$RUN/certs"
if [ ! -f "$CERTS/localhost.pfx" ]; then
    mkdir -p "$CERTS"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DongBoDuLieu local CA $(date +%s%N)" \
        -keyout "$CERTS/ca.key" -out "$CERTS/ca.pem" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" \
        -keyout "$CERTS/localhost.key" -out "$CERTS/localhost.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$CERTS/ext.cnf"
    openssl x509 -req -days 3650 -in "$CERTS/localhost.csr" -CA "$CERTS/ca.pem" -CAkey "$CERTS/ca.key" \
        -CAcreateserial -extfile "$CERTS/ext.cnf" -out "$CERTS/localhost.pem" 2>/dev/null
    openssl pkcs12 -export -legacy -passout pass: -in "$CERTS/localhost.pem" -inkey "$CERTS/localhost.key" \
        -out "$CERTS/localhost.pfx"
    cert-sync --quiet "$CERTS/ca.pem"
fi

# Tạo CSDL <thư mục>/<tên>.db từ db/schema.sql khi chưa có
create_database() {
    [ -f "$1/$2.db" ] || sqlite3 "$1/$2.db" < "$ROOT/db/schema.sql"
}

# Cổng TCP trên máy này đã mở chưa
port_open() {
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

# Chờ tới khi cổng TCP trên máy này mở
wait_port() {
    for _ in $(seq 1 100); do
        port_open "$1" && return 0
        sleep 0.2
    done
    echo "port $1 did not open" >&2
    return 1
}

# Màn hình ảo :99; một khóa còn lại từ Xvfb đã dừng thì được dọn trước
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    if ! { [ -f /tmp/.X99-lock ] && kill -0 $(cat /tmp/.X99-lock) 2>/dev/null; }; then
        rm -f /tmp/.X99-lock /tmp/.X11-unix/X99
        Xvfb :99 -nolisten tcp >/dev/null 2>&1 &
        sleep 1
    fi
fi

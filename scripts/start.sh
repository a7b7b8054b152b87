#!/usr/bin/env bash
# Chạy dịch vụ DongBoDuLieu dưới mono-service (tiền cảnh), với CSDL Trung tâm và Trạm trên bản thay
# thế SQL Server và máy chủ thư (stubs/) và syslog in ra màn hình. Dừng: kill $(cat run/DongBoDuLieu.lock)
source "$(dirname "${BASH_SOURCE[0]}")/setup.sh"

mkdir -p "$RUN/data"
create_database "$RUN/data" central
create_database "$RUN/data" branch
[ -f "$RUN/c:\\SynSettings.txt" ] || cp "$ROOT/SynSettings.sample.txt" "$RUN/c:\\SynSettings.txt"

# syslog của mono-service: busybox ghi vào /var/log/messages, tail in ra màn hình này
if ! { [ -f /var/run/syslogd.pid ] && kill -0 $(cat /var/run/syslogd.pid) 2>/dev/null; }; then
    rm -f /dev/log
    busybox syslogd -O /var/log/messages
fi
touch /var/log/messages
tail -n 0 -F /var/log/messages &
TAIL_PID=$!
trap 'kill $TAIL_PID 2>/dev/null' EXIT
if ! port_open 1433; then
    mono "$RUN/stubs/SqlServerStub.exe" "$RUN/data" 1433 &
    wait_port 1433
fi
if ! port_open 587; then
    mono "$RUN/stubs/SmtpStub.exe" "$RUN/mail" "$CERTS/localhost.pfx" 587 &
    wait_port 587
fi

# Vùng thông báo cho biểu tượng khay trên màn hình (thay cho khay hệ thống của Windows): trayer của Debian
if ! pgrep -x trayer >/dev/null; then
    trayer --edge top --align right --widthtype request --height 32 >/dev/null 2>&1 &
    sleep 1
fi

cd "$RUN"
mono-service -d:"$RUN" -l:"$RUN/DongBoDuLieu.lock" -m:DongBoDuLieu --no-daemon DongBoDuLieu.exe

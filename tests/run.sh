#!/usr/bin/env bash
# Builds sshCommand and drives it, as a host program would, against Debian's OpenSSH server
# started here on 127.0.0.1 with a config of its own. Needs root: it creates the test user.
set -u
cd "$(dirname "$0")/.."
dotnet build src/sshCommand.csproj -c Release -nologo -v q || exit 1
exe=$PWD/src/bin/Release/net48/sshCommand.exe
user=sshcmdtest password=pw-4711 passphrase=kp-0815
t=$(mktemp -d)
chmod 755 "$t"
keys="$t/key dir"
mkdir -p /run/sshd "$keys"
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$password" | chpasswd
ssh-keygen -q -t ed25519 -N '' -f "$t/host"
ssh-keygen -q -t ed25519 -N "$passphrase" -f "$keys/ed25519"
ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$keys/rsa"
cat "$keys"/*.pub >"$t/authorized_keys"
cat >"$t/sshd_config" <<EOF
ListenAddress 127.0.0.1
HostKey $t/host
PidFile $t/sshd.pid
AuthorizedKeysFile $t/authorized_keys
StrictModes no
UsePAM no
PasswordAuthentication yes
PrintMotd no
PrintLastLog no
EOF
for port in $(shuf -i 20000-60000 -n 20); do
  /usr/sbin/sshd -f "$t/sshd_config" -p "$port" -E "$t/sshd.log" && break
done
trap 'kill "$(cat "$t/sshd.pid")"; rm -rf "$t"' EXIT

# start: the helper reads a fifo held open on fd 3 and writes to $t/out.
start() {
  rm -f "$t/in" "$t/out"
  mkfifo "$t/in"
  mono "$exe" <"$t/in" >"$t/out" 2>&1 &
  pid=$!
  exec 3>"$t/in"
}
send() { printf "$@" >&3; }
login() { send 'sshseturl 127.0.0.1\nsshsetport %s\nsshsetusername %s\n' "$port" "$user"; }
# codes: the status digits printed so far, in order.
codes() { LC_ALL=C grep -ao $'\x04[0-9]' "$t/out" | tr -d '\004\n'; }
# expect CODES: waits up to 60 s until as many codes as given are out, then compares them.
expect() {
  local c
  for _ in $(seq 600); do
    c=$(codes)
    if [ ${#c} -ge ${#1} ]; then
      [ "$c" = "$1" ] && return 0
      echo "codes $c, expected $1"; return 1
    fi
    sleep 0.1
  done
  echo "codes $c, expected $1 (timed out)"; return 1
}
shows() { grep -q "$1" "$t/out" || { echo "output lacks: $1"; return 1; }; }
# ended: the process exits within 10 s.
ended() {
  for _ in $(seq 100); do kill -0 "$pid" 2>/dev/null || return 0; sleep 0.1; done
  echo "process still runs"; return 1
}
finish() { exec 3>&-; kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null; }

test_password_login_keeps_one_shell() {
  login; send 'sshsetpassword %s\ncd /tmp\n' "$password"
  expect 63 || return 1
  send 'pwd\n'; expect 6363 && shows $'^/tmp\r$' || return 1
  send 'sshexit\n'; expect 63635 && ended
}

test_connect_test_ends_with_testok() {
  login; send 'sshsetprivatekey 1\nsshsetprivatekeyfn %s\nsshtest\n' "$keys/rsa"
  expect 62 && ended
}

test_wrong_password_reports_error() {
  login; send 'sshsetpassword wrong\necho hi\n'
  expect 60 && ended && shows 'SSH接続に失敗しました。' && shows 'ホスト = 127.0.0.1' &&
    shows "ユーザー名 = $user" && shows "ポート = $port"
}

test_private_key_with_passphrase() {
  login; send 'sshsetpassword %s\nsshsetprivatekey 1\nsshsetprivatekeyfn %s\nwhoami\n' "$passphrase" "$keys/ed25519"
  expect 63 && shows "^$user"$'\r$' || return 1
  finish; start
  login; send 'sshsetprivatekey 1\nsshsetprivatekeyfn %s\nwhoami\n' "$keys/missing"
  expect 60 && ended
}

test_env_before_connecting() {
  login; send 'sshsetpassword %s\nsshsetenv export X=v-$((2*3))\necho x=$X\n' "$password"
  expect 63 && shows 'x=v-6'
}

test_env_after_connecting() {
  login; send 'sshsetpassword %s\necho once-$((2+3))\n' "$password"
  expect 63 || return 1
  send 'sshsetenv export B=w-$((1+1))\necho b=$B\n'
  expect 6363 && shows 'b=w-2' || return 1
  [ "$(grep -c $'^once-5\r$' "$t/out")" = 1 ] || { echo "once-5 not printed once"; return 1; }
}

test_execwait_then_command() {
  login; send 'sshsetpassword %s\nsshexecwait\n' "$password"
  expect 64 || return 1
  send 'echo z-$((1+2))\n'; expect 6463 && shows 'z-3'
}

test_exit_before_connecting() {
  send 'sshexit\n'; ended && [ "$(cat "$t/out")" = $'\x045' ]
}

test_break_key_stops_command() {
  login; send 'sshsetpassword %s\nsleep 20; echo after-$((1+1))\n' "$password"
  expect 6 || return 1
  for _ in $(seq 100); do grep -q 'sleep 20' "$t/out" && break; sleep 0.1; done
  send '\003'; expect 61 || return 1
  send 'echo next-$((3+4))\n'; expect 6163 && shows 'next-7' || return 1
  ! grep -q 'after-2' "$t/out" || { echo "stopped command went on"; return 1; }
}

test_end_key_ends_during_command() {
  login; send 'sshsetpassword %s\nsleep 20\n' "$password"
  expect 6 || return 1
  for _ in $(seq 100); do grep -q 'sleep 20' "$t/out" && break; sleep 0.1; done
  send '\004'; ended && expect 6
}

test_break_key_before_connecting_stops() {
  send 'sshseturl 127.0.0.1\nsshsetport 1\n\003'
  ended && [ "$(cat "$t/out")" = $'\x041' ]
}

test_end_of_input_ends_session() {
  login; send 'sshsetpassword %s\nsleep 1; echo done-$((2+2))\n' "$password"
  exec 3>&-
  expect 635 && ended && shows 'done-4' || return 1
  finish; start
  send 'sshseturl 127.0.0.1\n'; exec 3>&-
  ended && [ "$(cat "$t/out")" = $'\x045' ]
}

passed=0 failed=0
for name in $(declare -F | awk '$3 ~ /^test_/ {print $3}'); do
  start
  if $name; then passed=$((passed + 1)); echo "ok $name"
  else failed=$((failed + 1)); echo "FAILED $name"; cat -v "$t/out"; fi
  finish
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]

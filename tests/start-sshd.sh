#!/usr/bin/env bash
# Starts the OpenSSH server that the tests and the example use, on 127.0.0.1; run it as root.
# It reads the settings that the README's test command exports: PRIVOBEX_SSH_PORT,
# PRIVOBEX_SSH_USER, PRIVOBEX_SSH_PASSWORD (also the passphrase of the second key) and
# PRIVOBEX_SSH_KEYS, a folder for the server's config, its host key and the user's keys.
set -euo pipefail
dir=$PRIVOBEX_SSH_KEYS

if [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; then
    exit 0
fi
if ! dpkg -s openssh-server libssh2-1 >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server libssh2-1
fi

mkdir -p "$dir" /run/sshd
id "$PRIVOBEX_SSH_USER" >/dev/null 2>&1 || useradd -m -s /bin/sh "$PRIVOBEX_SSH_USER"
echo "$PRIVOBEX_SSH_USER:$PRIVOBEX_SSH_PASSWORD" | chpasswd

# ed25519 keys: libssh2 1.10 and SSH.NET 2020.0.2 sign RSA user keys with SHA-1, which OpenSSH 9
# refuses, and SSH.NET reads an encrypted OpenSSH key only with aes256-cbc.
[ -f "$dir/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/ssh_host_ed25519_key"
[ -f "$dir/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/id_ed25519"
[ -f "$dir/id_ed25519_passphrase" ] || ssh-keygen -q -t ed25519 -Z aes256-cbc -N "$PRIVOBEX_SSH_PASSWORD" -f "$dir/id_ed25519_passphrase"

home=$(getent passwd "$PRIVOBEX_SSH_USER" | cut -d: -f6)
mkdir -p "$home/.ssh"
cat "$dir/id_ed25519.pub" "$dir/id_ed25519_passphrase.pub" > "$home/.ssh/authorized_keys"
chown -R "$PRIVOBEX_SSH_USER:" "$home/.ssh"
chmod 700 "$home/.ssh"
chmod 600 "$home/.ssh/authorized_keys"

cat > "$dir/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port $PRIVOBEX_SSH_PORT
HostKey $dir/ssh_host_ed25519_key
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AcceptEnv PRIVOBEX_*
Subsystem sftp internal-sftp
CONFIG
/usr/sbin/sshd -f "$dir/sshd_config"

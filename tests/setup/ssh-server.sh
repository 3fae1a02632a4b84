#!/usr/bin/env bash
# What the SSH test (SshTests) needs: an OpenSSH server of its own on 127.0.0.1:2222 with the test
# account ddtest (password ddtest-pw, sudo with that password), and a loop device over a small
# image file, the remote disk the test reads through the remote dd: a FAT16 file system holding
# REMOTE.BIN (1.5 MiB). Run as root; idempotent.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if [ ! -x /usr/sbin/sshd ] || ! command -v sudo >/dev/null 2>&1 || ! command -v losetup >/dev/null 2>&1 \
   || ! command -v mkfs.fat >/dev/null 2>&1 || ! command -v mcopy >/dev/null 2>&1; then
  apt-get update -qq
  apt-get install -y -qq openssh-server sudo util-linux dosfstools mtools >/dev/null
fi

if ! id ddtest >/dev/null 2>&1; then
  useradd -m -s /bin/sh ddtest
fi
echo 'ddtest:ddtest-pw' | chpasswd
echo 'ddtest ALL=(ALL) ALL' > /etc/sudoers.d/ddtest
chmod 440 /etc/sudoers.d/ddtest

dir=/var/lib/ddtests
mkdir -p "$dir"
img="$dir/ssh-fat.img"
if [ ! -s "$img" ] || [ ! -s "$dir/REMOTE.BIN" ]; then
  losetup -j "$img" 2>/dev/null | cut -d: -f1 | xargs -r losetup -d
  rm -f "$img.tmp" "$dir/REMOTE.BIN"
  truncate -s 4M "$img.tmp"
  mkfs.fat -F 16 -s 1 -n REMOTEVOL "$img.tmp" >/dev/null
  head -c 1572864 /dev/urandom > "$dir/REMOTE.BIN"
  mcopy -i "$img.tmp" "$dir/REMOTE.BIN" ::/REMOTE.BIN
  mv "$img.tmp" "$img"
fi
chmod 755 "$dir"
chmod 644 "$img" "$dir/REMOTE.BIN"
# Where loop devices cannot be attached (some containers), the test reads another disk the
# server lists.
if [ -z "$(losetup -j "$img" 2>/dev/null)" ]; then
  losetup -f -r "$img" 2>/dev/null || echo "ssh-server.sh: no loop device for $img" >&2
fi

ssh-keygen -A >/dev/null
mkdir -p /run/sshd
chmod 755 /run/sshd
cat > /etc/ssh/ddtests_sshd_config <<'EOF'
Port 2222
ListenAddress 127.0.0.1
HostKey /etc/ssh/ssh_host_ed25519_key
HostKey /etc/ssh/ssh_host_ecdsa_key
HostKey /etc/ssh/ssh_host_rsa_key
PidFile /run/ddtests-sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitRootLogin no
AllowUsers ddtest
Subsystem sftp internal-sftp
EOF
if ! { [ -s /run/ddtests-sshd.pid ] && kill -0 "$(cat /run/ddtests-sshd.pid)" 2>/dev/null; }; then
  /usr/sbin/sshd -f /etc/ssh/ddtests_sshd_config
fi
for _ in $(seq 50); do
  if (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; then
    exit 0
  fi
  sleep 0.2
done
echo "ssh-server.sh: sshd does not answer on 127.0.0.1:2222" >&2
exit 1

#!/usr/bin/env bash
# Starts the warehouse's SFTP server for OblaRel's download: Debian's openssh-server on 127.0.0.1 port 22
# (run as root), with the user and password of the settings seed and its folder SwatFtpPath (with archiv/);
# writes the server's host key fingerprint to .state/ssh/fingerprint (run stubs/pg.sh after it).
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
state=$repo/.state
[ "$(id -u)" = 0 ] || { echo "$0 must run as root (it adds the SFTP user and listens on port 22)" >&2; exit 1; }
[ -x /usr/sbin/sshd ] || DEBIAN_FRONTEND=noninteractive apt-get install -y -q openssh-server >/dev/null

id swat >/dev/null 2>&1 || useradd -M -d "$state/sftp" -s /usr/sbin/nologin swat
echo "swat:swat-sftp" | chpasswd
mkdir -p "$state/sftp/outbound/archiv" "$state/ssh" /run/sshd
chown -R swat "$state/sftp"
[ -f "$state/ssh/host_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$state/ssh/host_key"
cat > "$state/ssh/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 22
HostKey $state/ssh/host_key
PidFile $state/ssh/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers swat
Subsystem sftp internal-sftp
ForceCommand internal-sftp
CONF
if ! (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null; then
	/usr/sbin/sshd -f "$state/ssh/sshd_config"
	for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null && break; sleep 0.1; done
fi
# the server's host key fingerprint in WinSCP's form, for the setting SwatFtpHostKeyFingerprint (stubs/pg.sh seeds it)
fp=$(ssh-keyscan -t ed25519 127.0.0.1 2>/dev/null | ssh-keygen -lf - | awk '{print $2}')
echo "ssh-ed25519 255 ${fp#SHA256:}=" > "$state/ssh/fingerprint"
echo "SFTP server on 127.0.0.1:22 (user swat, folder $state/sftp/outbound)"

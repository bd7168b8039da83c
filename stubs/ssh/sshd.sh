#!/bin/sh
# Starts (start) or stops (stop) the test SSH server on 127.0.0.1:22, run as root. It stands in for the
# Mac the agent is deployed to: user cagmac sees the Mac's command stand-ins (stubs/macos) first on
# its PATH; user caglinux is a target that is not a Mac.
here=$(cd "$(dirname "$0")" && pwd)
run=$here/run
pid=$run/sshd.pid

adduser() # name password
{
    id "$1" >/dev/null 2>&1 || useradd -m -s /bin/sh "$1" || exit 1
    echo "$1:$2" | chpasswd || exit 1
}

case "$1" in
start)
    [ -f "$pid" ] && kill -0 "$(cat "$pid")" 2>/dev/null && exit 0
    mkdir -p "$run" /run/sshd
    [ -f "$run/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$run/ssh_host_ed25519_key" || exit 1
    adduser cagmac cagmac-pw
    adduser caglinux caglinux-pw
    # the stand-ins go to a copy in the user's home: the repo's own folder may be out of its reach
    home=$(getent passwd cagmac | cut -d: -f6)
    rm -rf "$home/macos" && mkdir -p "$home/macos" "$home/.ssh" && cp -R "$here/../macos/usr" "$home/macos/" || exit 1
    chmod -R a+rX "$home/macos"
    echo "PATH=$home/macos/usr/bin:$home/macos/usr/sbin:/usr/local/bin:/usr/bin:/bin" > "$home/.ssh/environment"
    chown -R cagmac: "$home/.ssh" && chmod 700 "$home/.ssh"
    /usr/sbin/sshd -f "$here/sshd_config" -h "$run/ssh_host_ed25519_key" -o PidFile="$pid"
    ;;
stop)
    [ -f "$pid" ] && kill "$(cat "$pid")" && rm -f "$pid"
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac

#!/bin/sh
# Runs a command with DRIVE as a fixed drive that Mono can watch, for active protection's tests.
# In a new mount namespace "/" becomes an overlay (Mono reports it as DriveType.Unknown and does not
# watch it) and DRIVE is bind-mounted at its own path (Mono reports it as Fixed). Needs root.
# Writes outside DRIVE vanish with the namespace.
# Usage: tests/fixed-drive.sh DRIVE COMMAND [ARGS...]
set -e
DRIVE=$(realpath -m "$1"); shift
mkdir -p "$DRIVE"
T=$(mktemp -d)
exec unshare -m -p -f --mount-proc sh -c '
  T=$1 DRIVE=$2 DIR=$3; shift 3
  mount -t tmpfs none "$T" && mkdir "$T/u" "$T/w" "$T/root"
  mount -t overlay overlay -o lowerdir=/,upperdir="$T/u",workdir="$T/w" "$T/root"
  mount -t proc proc "$T/root/proc" && mount --rbind /dev "$T/root/dev"
  mount --bind "$DRIVE" "$T/root$DRIVE"
  exec chroot "$T/root" sh -c "cd \"\$0\" && exec \"\$@\"" "$DIR" "$@"' sh "$T" "$DRIVE" "$PWD" "$@"

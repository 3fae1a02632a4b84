#!/usr/bin/env bash
# What the disk images of the tests need: mkfs.fat (dosfstools), mkfs.exfat (exfatprogs), mkfs.ext4 (e2fsprogs)
# and mkntfs/ntfscp (ntfs-3g) make the file systems of small test images, wimlib-imagex (wimtools)
# writes folders into an NTFS image, ewfacquire (ewf-tools) an EnCase image; libtsk19 reads them.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
need=0
for tool in mkfs.fat mkfs.exfat mkfs.ext4 mkntfs ntfscp wimlib-imagex ewfacquire; do
  command -v "$tool" >/dev/null 2>&1 || need=1
done
dpkg -s libtsk19 >/dev/null 2>&1 || need=1
if [ "$need" = 1 ]; then
  apt-get update -qq
  apt-get install -y -qq dosfstools exfatprogs e2fsprogs ntfs-3g wimtools ewf-tools libtsk19 >/dev/null
fi

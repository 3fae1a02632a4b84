#!/usr/bin/env bash
# What the t1 tests need: mkfs.fat (dosfstools), mkfs.ext4 (e2fsprogs) and mkntfs (ntfs-3g) to
# make the file systems of small test images; The Sleuth Kit's library reads them.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v mkfs.fat >/dev/null 2>&1 || ! command -v mkfs.ext4 >/dev/null 2>&1 || ! command -v mkntfs >/dev/null 2>&1 || ! dpkg -s libtsk19 >/dev/null 2>&1; then
  apt-get update -qq
  apt-get install -y -qq dosfstools e2fsprogs ntfs-3g libtsk19 >/dev/null
fi

#!/usr/bin/env bash
# What the deep ext4 and Btrfs tests need: mkfs.ext4 (e2fsprogs) and mkfs.btrfs (btrfs-progs)
# make small volumes filled from a folder, without mounting them.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v mkfs.ext4 >/dev/null 2>&1 || ! command -v mkfs.btrfs >/dev/null 2>&1; then
  apt-get update -qq
  apt-get install -y -qq e2fsprogs btrfs-progs >/dev/null
fi

#!/usr/bin/env bash
# What the vault tests need: mkntfs (ntfs-3g) to make their small NTFS volume.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v mkntfs >/dev/null 2>&1; then
  apt-get update -qq
  apt-get install -y -qq ntfs-3g >/dev/null
fi

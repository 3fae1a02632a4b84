#!/usr/bin/env bash
# What the scan, browse, recover, session and mount tests need: mkfs.fat and mtools to make
# small FAT images without mounting them; The Sleuth Kit's library reads them.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! dpkg -s dosfstools mtools libtsk19 >/dev/null 2>&1; then
  apt-get update -qq
  apt-get install -y -qq dosfstools mtools libtsk19 >/dev/null
fi

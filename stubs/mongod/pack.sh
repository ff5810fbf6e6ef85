#!/usr/bin/env bash
# A small stand-in for a MongoDB server for local runs and tests; not MongoDB.
#
# Packs the stand-in as a "mongod archive" that EmbeddedMongoManager can provision and unpack
# (EmbeddedMongo:ArchiveType "Tgz"). Layout, under one top folder like MongoDB's own archives:
#   mongodb-stand-in/bin/mongod        shell script: exec node ../mongod.js "$@"
#   mongodb-stand-in/mongod.js
#   mongodb-stand-in/package.json, package-lock.json
#   mongodb-stand-in/node_modules/     bson and mingo
# Node.js must be on PATH where the archive runs (or named by the NODE environment variable).
#
# Usage: bash stubs/mongod/pack.sh OUT.tgz
set -euo pipefail

if [ $# -ne 1 ] || [ -z "$1" ]; then
    echo "usage: bash $0 OUT.tgz" >&2
    exit 2
fi

here=$(cd "$(dirname "$0")" && pwd)
out_dir=$(cd "$(dirname "$1")" && pwd)
out="$out_dir/$(basename "$1")"

if [ ! -d "$here/node_modules/bson" ] || [ ! -d "$here/node_modules/mingo" ]; then
    (cd "$here" && npm ci --no-audit --no-fund)
fi

stage=$(mktemp -d)
trap 'rm -rf "$stage"' EXIT
top="$stage/mongodb-stand-in"
mkdir -p "$top/bin"
cp "$here/mongod.js" "$here/package.json" "$here/package-lock.json" "$top/"
cp -R "$here/node_modules" "$top/node_modules"

cat > "$top/bin/mongod" <<'SCRIPT'
#!/bin/sh
# A small stand-in for a MongoDB server for local runs and tests; not MongoDB.
# Runs ../mongod.js with node, passing all arguments through.
dir=$(CDPATH= cd -- "$(dirname -- "$0")/.." && pwd)
exec "${NODE:-node}" "$dir/mongod.js" "$@"
SCRIPT
chmod 755 "$top/bin/mongod"

tar -czf "$out" -C "$stage" mongodb-stand-in
echo "packed $out"

#!/usr/bin/env bash
# A small stand-in for a MongoDB server for local runs and tests; not MongoDB.
#
# Packs the stand-in as a "mongod archive" that EmbeddedMongoManager can provision and unpack
# (EmbeddedMongo:ArchiveType "Tgz"). Layout, under one top folder like MongoDB's own archives:
#   mongodb-stand-in/bin/mongod        shell script: exec node ../mongod.js "$@"
#   mongodb-stand-in/mongod.js
#   mongodb-stand-in/node_modules/     bson and mingo
# Node.js must be on PATH where the archive runs.
#
# Usage: bash stubs/mongod/pack.sh OUT.tgz
set -euo pipefail

here=$(cd "$(dirname "$0")" && pwd)
out=$1

stage=$(mktemp -d)
trap 'rm -rf "$stage"' EXIT
top="$stage/mongodb-stand-in"
mkdir -p "$top/bin"
cp "$here/mongod.js" "$top/"
cp -R "$here/node_modules" "$top/node_modules"

cat > "$top/bin/mongod" <<'SCRIPT'
#!/bin/sh
# A small stand-in for a MongoDB server for local runs and tests; not MongoDB.
# Runs ../mongod.js with node, passing all arguments through.
dir=$(CDPATH= cd -- "$(dirname -- "$0")/.." && pwd)
exec node "$dir/mongod.js" "$@"
SCRIPT
chmod 755 "$top/bin/mongod"

tar -czf "$out" -C "$stage" mongodb-stand-in
echo "packed $out"

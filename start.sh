#!/usr/bin/env bash
# Starts the server in Development on http://127.0.0.1:5080 with what it needs from stubs/.
#   (no option)  the stand-in mongod runs on 127.0.0.1:27017 with its data under Data/mongod
#   --embedded   the server runs the stand-in itself as its EmbeddedMongo child (archive packed by stubs/mongod/pack.sh)
#   --media      Llm and Whisper are enabled (Landeza.Server/appsettings.Media.json) on placeholder models from stubs/models
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
data="$root/Data"
mkdir -p "$data"
[ -d "$root/stubs/mongod/node_modules" ] || npm ci --prefix "$root/stubs/mongod"

args=()
embedded=false
for option in "$@"; do
  case "$option" in
    --embedded) embedded=true ;;
    --media)
      [ -f "$data/placeholder.gguf" ] || python3 "$root/stubs/models/make_gguf.py" "$data/placeholder.gguf"
      [ -f "$data/placeholder-whisper.bin" ] || python3 "$root/stubs/models/make_whisper_ggml.py" "$data/placeholder-whisper.bin"
      # Every key of appsettings.Media.json becomes a --Key=value argument.
      mapfile -t media < <(node -e '
        const flat = (o, p) => Object.entries(o).flatMap(([k, v]) => v !== null && typeof v === "object" ? flat(v, p + k + ":") : ["--" + p + k + "=" + v]);
        console.log(flat(require(process.argv[1]), "").join("\n"));' "$root/Landeza.Server/appsettings.Media.json")
      args+=("${media[@]}" "--Llm:Source:LocalPath=$data/placeholder.gguf" "--Whisper:Source:LocalPath=$data/placeholder-whisper.bin") ;;
    *) echo "unknown option: $option" >&2; exit 2 ;;
  esac
done

if $embedded; then
  bash "$root/stubs/mongod/pack.sh" "$data/mongod-stand-in.tgz"
  args+=(--EmbeddedMongo:Enabled=true --EmbeddedMongo:Port=27018 "--EmbeddedMongo:Source:LocalPath=$data/mongod-stand-in.tgz"
    "--EmbeddedMongo:InstallDir=$data/embedded-mongo" "--EmbeddedMongo:DataDir=$data/embedded-mongo-db")
else
  mkdir -p "$data/mongod"
  node "$root/stubs/mongod/mongod.js" --port 27017 --bind_ip 127.0.0.1 --dbpath "$data/mongod" > "$data/mongod.log" &
  trap 'kill $!' EXIT
fi

cd "$root/Landeza.Server"
ASPNETCORE_ENVIRONMENT=Development dotnet run --urls http://127.0.0.1:5080 -- "${args[@]}"

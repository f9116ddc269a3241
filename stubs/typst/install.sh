#!/usr/bin/env bash
# Installs the stand-in `typst` command (typst.js beside this script, see its top comment) with
# the served compiler it hands on to, and links it as `typst` on PATH (into TYPST_BIN_DIR,
# /usr/local/bin by default). Needs node and npm; downloads nothing but npm packages.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
case "$(uname -m)" in
  x86_64|amd64) arch=x64 ;;
  aarch64|arm64) arch=arm64 ;;
  *) echo "typst stand-in: unsupported machine $(uname -m)" >&2; exit 1 ;;
esac
cd "$here"
npm ci --no-audit --no-fund
# npm picks the native build of this machine from the optional dependencies; make sure it did.
native="@myriaddreamin/typst-ts-node-compiler-linux-${arch}-gnu"
if [ ! -d "node_modules/$native" ]; then
  version="$(node -p "require('@myriaddreamin/typst-ts-node-compiler/package.json').version")"
  npm install --no-save --no-audit --no-fund "$native@$version"
fi
chmod +x typst.js
bin="${TYPST_BIN_DIR:-/usr/local/bin}"
mkdir -p "$bin"
ln -sf "$here/typst.js" "$bin/typst"
"$bin/typst" --version

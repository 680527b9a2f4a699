#!/usr/bin/env bash
# Installs and starts the S3 stand-in (stubs/s3) on an empty bucket, builds the solution
# (the WPF app included) and runs the tests against it, then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
(cd stubs/s3 && npm ci --no-audit --no-fund)
data=$(mktemp -d)
NODE_OPTIONS=--openssl-legacy-provider S3_DATA="$data" node stubs/s3/server.js &
server=$!
trap 'kill $server; rm -rf "$data"' EXIT
export AWS_ENDPOINT_URL_S3=http://127.0.0.1:4568
dotnet build FenveVex.slnx
dotnet test FenveVex.slnx --no-build

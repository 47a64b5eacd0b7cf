#!/usr/bin/env bash
# Builds the native stand-ins into stubs/native/lib (needs gcc, libjpeg62-turbo-dev, libpng-dev).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o lib/libws_native_image.so ws_native_image.c -ljpeg -lpng -lpthread

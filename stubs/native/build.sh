#!/usr/bin/env bash
# Builds the native stand-ins into stubs/native/lib (needs gcc, libjpeg62-turbo-dev, libpng-dev).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o lib/libws_native_image.so ws_native_image.c -ljpeg -lpng -lpthread
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -DKERNEL32 -o lib/libKernel32.so win32.c -ldl
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -DUSER32 -o lib/libUser32.so win32.c
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o lib/libAudioPluginOculusSpatializer.so oculus_spatializer.c
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o lib/libWildNative.so wild_native.c
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o lib/libassimp.so ws_assimp_helper.c -Wl,--no-as-needed -l:libassimp.so.5
gcc -shared -fPIC -O2 -Wall -fvisibility=hidden -o lib/libSketchUpAPI2.so sketchup_api.c -lm

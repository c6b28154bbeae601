#!/usr/bin/env bash
# Builds the native stand-ins in stubs/ into stubs/lib (put that folder on LD_LIBRARY_PATH).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p lib
if [ -d mmftoserial ]; then
  gcc -shared -fPIC -O2 -Wall -o lib/libmmftoserial.dll.so mmftoserial/*.c -lpthread -lm
fi
if [ -d jalnera_motion ]; then
  gcc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -o lib/libjalnera_motion.so jalnera_motion/*.c -lpthread -lm
fi

#!/bin/sh
# Builds the native stand-ins for the Windows DLLs that the code calls (kernel32, winmm, ntdll)
# into stubs/lib, under the names that the .NET runtime tries on Linux for DllImport("kernel32.dll")
# and the others. Put stubs/lib on LD_LIBRARY_PATH to use them.
set -e
cd "$(dirname "$0")"
mkdir -p lib
for name in kernel32 winmm ntdll; do
    gcc -shared -fPIC -O2 -Wall -o "lib/$name.dll.so" "$name.c"
done

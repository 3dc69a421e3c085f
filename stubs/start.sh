#!/usr/bin/env bash
# Builds the module with the host stand-in DDSCore, starts the camera stand-in, and runs the host
# with the sample iVRroot/ and the admin window (under Xvfb when there is no display). Standard
# input takes "pic ID [type]" and "quit"; the camera stand-in ends with the host.
set -e
cd "$(dirname "$0")/.."
dotnet build -nologo -v q -clp:ErrorsOnly stubs/DDSCore/DDSCore.csproj -o build >&2
python3 stubs/camera.py &
camera=$!
trap 'kill $camera' EXIT
if [ -n "$DISPLAY" ]; then mono build/DDSCore.exe; else xvfb-run -a mono build/DDSCore.exe; fi

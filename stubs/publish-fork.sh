#!/usr/bin/env bash
# Publishes the Fork stand-in with version $1 (Major.Minor.Patch.Beta) as release folder $2/$1, its executable named Fork.exe.
set -euo pipefail
dotnet publish "$(dirname "$0")/Fork" -c Release -p:Version="$1" -o "$2/$1" -v q --nologo
mv "$2/$1/Fork" "$2/$1/Fork.exe"

#!/bin/sh
# Lays out a working folder for the settings door: on Linux each c:\bbs\... path of the door is
# one plain file name in it, backslashes and all. Usage: settings-folder.sh FOLDER
set -e
mkdir -p "$1"
for f in "$(dirname "$0")"/../002_VelneFenSettings/settings/*.ans "$(dirname "$0")"/winsshd.bat "$(dirname "$0")"/rmSSHAccount.exe; do
    cp "$f" "$1/c:\\bbs\\settings\\$(basename "$f")"
done
chmod +x "$1"/*.bat "$1"/*.exe

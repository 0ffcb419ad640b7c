#!/bin/sh
# Lays out a working folder for the settings door: on Linux each c:\bbs\... path of the door is
# one plain file name in it, backslashes and all. Usage: settings-folder.sh FOLDER
set -e
stubs=$(dirname "$0")
mkdir -p "$1"
for f in "$stubs"/../VelneFen.Settings/settings/*.ans "$stubs"/winsshd.bat "$stubs"/rmSSHAccount.exe; do
    cp "$f" "$1/c:\\bbs\\settings\\$(basename "$f")"
done
chmod +x "$1"/*.bat "$1"/*.exe

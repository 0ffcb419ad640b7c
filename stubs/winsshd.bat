#!/bin/sh
# Stand-in for winsshd.bat, which runs the account script c:\bbs\settings\winsshd\<alias>.txt on
# the WinSSHD server: it adds the account named by its argument, with the password of the
# script's virtPassword.Set line, to the stand-in server's account list, winsshd-accounts.txt.
set -e
pass=$(sed -n 's/.*virtPassword\.Set("\(.*\)")$/\1/p' "c:\\bbs\\settings\\winsshd\\$1.txt")
printf '%s\t%s\n' "$1" "$pass" >> winsshd-accounts.txt

#!/usr/bin/env bash
# A stand-in for a Waypoint game, so the launcher has something real to install and start on this
# machine. It reads WAYPOINT_AUTH (account:token) and the address MAIN.DAT holds, joins the hub
# stand-in on its game port with the account and launch token, says what it was given, stays for
# WAYPOINT_GAME_SECONDS (5 unless set) and leaves. The folder it is installed in is its game's name.
# With WAYPOINT_GAME_LOG set, what it says goes to that file.
set -u
[ -n "${WAYPOINT_GAME_LOG:-}" ] && exec >>"$WAYPOINT_GAME_LOG" 2>&1
cd "$(dirname "$0")" || exit 1
game=$(basename "$PWD")
account=${WAYPOINT_AUTH%%:*}
token=${WAYPOINT_AUTH#*:}
address=$(sed -n 's/^address=//p' MAIN.DAT | head -n 1 | tr -d '\r')
port=$(sed -n 's/^port=//p' MAIN.DAT | head -n 1 | tr -d '\r')
echo "game: $game"
echo "account: $account"
echo "token: $token"
echo "address: $address"
echo "user.dat: $(grep -i '^account=' user.dat)"
exec 3<>"/dev/tcp/$address/$port" || exit 1
printf 'JOIN %s %s %s\n' "$account" "$token" "$game" >&3
read -r reply <&3
echo "hub: $reply"
[ "$reply" = "OK" ] || exit 1
sleep "${WAYPOINT_GAME_SECONDS:-5}"
exec 3>&-

#!/bin/sh
# Stand-in for Kaspersky's avp.com: runs the avp.exe built beside it (dotnet build avp.csproj) with mono.
# "avp.com --service" runs the process avp. Mono names a process after its executable file, so the
# service runs under a copy of the mono runtime named avp (bin/avp).
dir=$(cd "$(dirname "$0")" && pwd)
if [ "$1" = "--service" ]; then
    [ -x "$dir/bin/avp" ] || cp "$(readlink -f "$(command -v mono)")" "$dir/bin/avp" || exit 1
    exec "$dir/bin/avp" "$dir/bin/avp.exe" --service
fi
exec mono "$dir/bin/avp.exe" "$@"

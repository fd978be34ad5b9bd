#!/usr/bin/env bash
# Stand-in for Windows setup: writes the MachineGuid Windows keeps in
# HKLM\SOFTWARE\Microsoft\Cryptography into Mono's registry (HKLM lives in files under
# /etc/mono/registry), so MachineId.Fingerprint() has a machine to name. Needs root.
# An existing MachineGuid is kept, so the machine's fingerprint stays the same.
set -euo pipefail
dir=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
file=$dir/values.xml
grep -qs 'name="MachineGuid"' "$file" && exit 0
mkdir -p "$dir"
value="<value name=\"MachineGuid\" type=\"string\">$(cat /proc/sys/kernel/random/uuid)</value>"
if [ -f "$file" ]; then
  sed -i "s|</values>|$value\n</values>|" "$file"
else
  printf '<values>\n%s\n</values>\n' "$value" > "$file"
fi

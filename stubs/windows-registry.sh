#!/usr/bin/env bash
# Substituto do que o Windows grava no registro sobre a máquina (stubs/): escreve no registro do
# Mono (HKLM em MONO_REGISTRY_PATH) o nome do processador e o sistema desta máquina, que o
# SysInfo lê do registro. Não mexe em valores que já existem.
set -eu
root="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine"
put() {   # pasta (minúsculas), nome, valor
  local dir="$root/$1" f="$root/$1/values.xml"
  [ -f "$f" ] && grep -q "name=\"$2\"" "$f" && return 0
  mkdir -p "$dir"
  local v; v=$(printf '%s' "$3" | sed 's/&/\&amp;/g; s/</\&lt;/g; s/>/\&gt;/g')
  if [ -f "$f" ]; then sed -i "s#</values>#<value name=\"$2\" type=\"string\">$v</value>\n</values>#" "$f"
  else printf '<values>\n<value name="%s" type="string">%s</value>\n</values>\n' "$2" "$v" > "$f"; fi
}
cpu=$(lscpu 2>/dev/null | sed -n 's/^Model name: *//p' | head -n 1)
[ -n "$cpu" ] || cpu=$(grep -m1 'model name' /proc/cpuinfo 2>/dev/null | cut -d: -f2- | sed 's/^ *//')
os=$( . /etc/os-release 2>/dev/null && echo "${PRETTY_NAME:-Linux}" || echo Linux)
put "hardware/description/system/centralprocessor/0" ProcessorNameString "${cpu:-Processador}"
put "software/microsoft/windows nt/currentversion" ProductName "$os"

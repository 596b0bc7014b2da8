# Sourced by stubs/install.sh and tests/run.sh: const NAME prints a constant of src/Program.cs, lower KEY
# prints a registry key path as Mono's folder for it.
const() { sed -n "s/.*static private String $1 = \"\(.*\)\";.*/\1/p" "$(dirname "${BASH_SOURCE[0]}")/../src/Program.cs" | sed 's/\\\\/\\/g'; }
lower() { echo "${1,,}" | tr '\\' /; }

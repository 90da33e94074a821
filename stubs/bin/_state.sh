# Pasta de estado comum aos substitutos das ferramentas do Windows (stubs/bin).
S="${HIPPO_STANDIN_DIR:-$HOME/.hippo-standin}"
mkdir -p "$S"

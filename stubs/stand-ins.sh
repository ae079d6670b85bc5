# Sets up the Linux stand-ins for CalvaVia.exe; sourced by stubs/start and tests/run.
# Builds if needed, starts the catalog stand-in on 127.0.0.1 and points CatalogUrl in the built
# CalvaVia.exe.config at it, and sets WMI_DATA, MONO_REGISTRY_PATH (on a copy of the registry
# sample), MONO_STRICT_IO_EMULATION=1 and PATH (for the browser stand-in). Sets EXE.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
EXE=$stubs/../src/bin/Debug/net48/CalvaVia.exe
dotnet build "$stubs/../src/CalvaVia.csproj" -nologo -v q >&2 || exit 1
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 "$stubs/catalog/server.py" "$port" & catalog=$!
registry=$(mktemp -d)
cp -r "$stubs/registry/." "$registry"
trap 'kill $catalog 2>/dev/null; rm -rf "$registry"' EXIT
sed -i "s#key=\"CatalogUrl\" value=\"[^\"]*\"#key=\"CatalogUrl\" value=\"http://127.0.0.1:$port\"#" "$EXE.config"
export WMI_DATA=$stubs/wmi.json MONO_REGISTRY_PATH=$registry MONO_STRICT_IO_EMULATION=1 PATH=$stubs:$PATH
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done

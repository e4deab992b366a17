# Starts FenneTro under Mono with the stand-ins of stubs/ (web service, SQL Server, VistaDB's data) running in the background.
set -e
cd "$(dirname "$0")/.."
dotnet build src/FenneTro.csproj -nologo -v q
bin=src/bin/Debug/net48
mkdir -p stubs/data
rm -f stubs/data/ready
mono $bin/Stubs.exe $bin/FenneTro.exe.config stubs/servers.xml src/Schema stubs/data &
stubs=$!
trap 'kill $stubs 2>/dev/null' EXIT
while [ ! -e stubs/data/ready ]; do
	kill -0 $stubs
	sleep 0.2
done
MONO_IOMAP=all mono $bin/FenneTro.exe

#!/usr/bin/env bash
# ./run.sh test     installs what is missing, starts PostgreSQL, loads db/pidev.sql, builds, runs every test
# ./run.sh example  the same set-up, then runs the example program
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

if ! command -v mono >/dev/null || ! command -v pdftotext >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-devel poppler-utils postgresql
fi

# The database: the local PostgreSQL cluster, role and database pidev, schema reloaded.
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_lsclusters -h | grep -q "^$version main .* online" || pg_ctlcluster "$version" main start
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'pidev'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE ROLE pidev LOGIN PASSWORD 'pidev'\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname = 'pidev'\"" | grep -q 1 \
    || su postgres -c "psql -qc 'CREATE DATABASE pidev OWNER pidev'"
PGPASSWORD=pidev PGOPTIONS='-c client_min_messages=warning' psql -q -h 127.0.0.1 -U pidev -d pidev -v ON_ERROR_STOP=1 -f db/pidev.sql

case "${1:-test}" in
    test)
        dotnet build tests/PI.EscalationBusiness.Tests.csproj -nologo -v q
        # The tests run in the runner's own AppDomain with their config as the process config, as in
        # a real host: in a second AppDomain Mono's System.Web swaps the config system when used.
        out=tests/bin/Debug/net48
        cp ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.* "$out"/
        cp "$out"/PI.EscalationBusiness.Tests.dll.config "$out"/xunit.console.exe.config
        mono "$out"/xunit.console.exe "$out"/PI.EscalationBusiness.Tests.dll -appdomains denied -parallel none
        ;;
    example)
        dotnet build example/Example.csproj -nologo -v q
        mono example/bin/Debug/net48/Example.exe
        ;;
esac

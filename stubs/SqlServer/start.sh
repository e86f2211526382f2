# Starts the SQL Server stand-in (stubs/SqlServer) in the background for the tests that need a database.
# Source it from the repository root (works under set -euo pipefail):
#   . stubs/SqlServer/start.sh    # builds it, starts it on a free port with a fresh database (schema
#                                 # 003_elements/sql/schema.sql) in a temp folder, waits until it
#                                 # listens, exports BACKEND_TEST_DB
#   sqlstandin_stop               # stops it and removes the temp folder
dotnet build stubs/SqlServer -v q -nologo > /dev/null
SQLSTANDIN_DIR=$(mktemp -d "${TMPDIR:-/tmp}/sqlstandin.XXXXXX")
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 0 "$SQLSTANDIN_DIR" 003_elements/sql/schema.sql backend > "$SQLSTANDIN_DIR/server.log" 2>&1 &
SQLSTANDIN_PID=$!
SQLSTANDIN_PORT=""
for _ in $(seq 1 300); do
    SQLSTANDIN_PORT=$(grep -oP 'listening on 127\.0\.0\.1,\K[0-9]+' "$SQLSTANDIN_DIR/server.log" 2>/dev/null || true)
    if [ -n "$SQLSTANDIN_PORT" ] || ! kill -0 "$SQLSTANDIN_PID" 2>/dev/null; then break; fi
    sleep 0.1
done
if [ -z "$SQLSTANDIN_PORT" ]; then
    echo "SQL Server stand-in did not start:" >&2; cat "$SQLSTANDIN_DIR/server.log" >&2
else
    export BACKEND_TEST_DB="Data Source=127.0.0.1,$SQLSTANDIN_PORT;Initial Catalog=backend;User Id=sa;Password=x"
    echo "SQL Server stand-in on 127.0.0.1,$SQLSTANDIN_PORT (log: $SQLSTANDIN_DIR/server.log)"
fi
sqlstandin_stop() {
    kill "$SQLSTANDIN_PID" 2>/dev/null || true
    wait "$SQLSTANDIN_PID" 2>/dev/null || true
    rm -rf "$SQLSTANDIN_DIR" || true
}

# Sourced by test.sh and start.sh: installs the stand-ins' npm packages when missing, starts the
# back-end and Cosmos DB stand-ins, stops them when the calling script ends, and waits until both answer.
[ -d stubs/cosmos-server/node_modules ] || npm ci --prefix stubs/cosmos-server --no-audit --no-fund
node stubs/api-server/server.js & API_SERVER=$!
node stubs/cosmos-server/server.js & COSMOS_SERVER=$!
trap 'kill $API_SERVER $COSMOS_SERVER 2>/dev/null' EXIT
for port in 5081 8081; do
    for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done

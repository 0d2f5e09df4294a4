# Sourced by test.sh and start.sh: installs the stand-ins' npm packages when missing, makes the Cosmos DB
# stand-in's certificate, starts the back-end and Cosmos DB stand-ins, stops them when the calling script
# ends, and waits until both answer.
[ -d stubs/cosmos-server/node_modules ] || npm ci --prefix stubs/cosmos-server --no-audit --no-fund
# The Cosmos DB stand-in answers HTTPS on localhost:8081 as the emulator does, with a certificate for
# localhost made here (kept out of git) that the program and the tests trust through SSL_CERT_FILE, as the
# emulator's installer has its certificate trusted on Windows.
CERTIFICATES=stubs/cosmos-server/certificate
if ! openssl x509 -checkend 86400 -noout -in $CERTIFICATES/cert.pem >/dev/null 2>&1; then
    mkdir -p $CERTIFICATES
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1 \
        -keyout $CERTIFICATES/key.pem -out $CERTIFICATES/cert.pem 2>/dev/null
    cat /etc/ssl/certs/ca-certificates.crt $CERTIFICATES/cert.pem > $CERTIFICATES/trusted.pem
fi
export SSL_CERT_FILE=$PWD/$CERTIFICATES/trusted.pem
node stubs/api-server/server.js & API_SERVER=$!
node stubs/cosmos-server/server.js & COSMOS_SERVER=$!
trap 'kill $API_SERVER $COSMOS_SERVER 2>/dev/null' EXIT
for port in 5081 8081; do
    for _ in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done

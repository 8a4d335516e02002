#!/bin/bash
# Starts the stand-ins for the cloud's bridges on this machine: mosquitto with TLS on 127.0.0.1:8883
# (MQTT) and the HTTP bridge stand-in on 127.0.0.1:18080 (HTTP). First makes, with openssl, into
# .keys/ (ignored by git): a CA and the broker's certificate for localhost and 127.0.0.1, a second CA
# that signed nothing, and device keys: rsa_private.pem (PKCS#1), rsa_private_pkcs8.pem,
# ec_private.pem (SEC1) with their public keys, and other_rsa_private.pem, which no bridge knows.
set -e
cd "$(dirname "$0")/.."
mkdir -p .keys
cd .keys
if [ ! -f broker.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Test CA" -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Other CA" -keyout other_ca.key -out other_ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout broker.key -out broker.csr 2>/dev/null
    printf "subjectAltName=DNS:localhost,IP:127.0.0.1\n" > broker.ext
    openssl x509 -req -in broker.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile broker.ext -out broker.crt 2>/dev/null
    openssl genrsa -traditional -out rsa_private.pem 2048 2>/dev/null
    openssl pkcs8 -topk8 -nocrypt -in rsa_private.pem -out rsa_private_pkcs8.pem
    openssl rsa -in rsa_private.pem -pubout -out rsa_public.pem 2>/dev/null
    openssl ecparam -genkey -name prime256v1 -noout -out ec_private.pem
    openssl ec -in ec_private.pem -pubout -out ec_public.pem 2>/dev/null
    openssl genrsa -traditional -out other_rsa_private.pem 2048 2>/dev/null
fi
for pidfile in mosquitto.pid http-bridge.pid; do
    if [ -f $pidfile ]; then kill "$(cat $pidfile)" 2>/dev/null || true; rm -f $pidfile; fi
done
sleep 0.5
nohup mosquitto -c ../stubs/mosquitto.conf > mosquitto.log 2>&1 &
echo $! > mosquitto.pid
dotnet build ../stubs/HttpBridge -nologo -v q > /dev/null
nohup dotnet ../stubs/HttpBridge/bin/Debug/net10.0/HttpBridge.dll 18080 rsa_public.pem ec_public.pem > http-bridge.log 2>&1 &
echo $! > http-bridge.pid
for i in $(seq 50); do
    if grep -q listening http-bridge.log 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/8883) 2>/dev/null; then
        echo "bridges started: MQTT 127.0.0.1:8883, HTTP http://127.0.0.1:18080/v1 (logs in .keys/)"
        exit 0
    fi
    sleep 0.2
done
echo "bridges did not start; see .keys/mosquitto.log and .keys/http-bridge.log" >&2
exit 1

#!/bin/bash
# Installs from Debian what the build, the tests and the FTPS stand-in need, makes the certificates once,
# makes Mono trust the server's and puts the client's with its key into LocalMachine\My, then (re)starts
# the stand-in (ftps_server.py) in the background. Settings: ftps.env. Safe to run again.
set -e
cd "$(dirname "$0")"
set -a
. ./ftps.env
set +a
PACKAGES="mono-devel ca-certificates-mono python3-pyftpdlib openssl"
if ! dpkg -s $PACKAGES > /dev/null 2>&1
then
	apt-get update -q
	DEBIAN_FRONTEND=noninteractive apt-get install -y -q $PACKAGES
fi
mkdir -p "$FTP_CERTS" "$FTP_HOME/out" "$FTP_HOME/UID_$CERT_UID/in"
if [ ! -f "$FTP_CERTS/client.pfx" ]
then
	# A client certificate of an earlier stand-in would have the same serial number: take it out of the store.
	for l_file in /usr/share/.mono/certs/My/*.cer
	do
		openssl x509 -inform DER -in "$l_file" -noout -subject 2> /dev/null | grep -q "EFI stand-in client" && rm "$l_file"
	done
	# The time in the server's subject keeps its trust entry apart from an earlier one's.
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=EFI stand-in $(date +%s)/CN=localhost" -addext subjectAltName=DNS:localhost \
		-keyout "$FTP_CERTS/server.key" -out "$FTP_CERTS/server.crt"
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -set_serial "0x$CERT_SERIAL" \
		-subj "/CN=EFI stand-in client/serialNumber=CVR:12345678-UID:$CERT_UID" \
		-keyout "$FTP_CERTS/client.key" -out "$FTP_CERTS/client.crt"
	openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout "pass:$CERT_PASSWORD" \
		-inkey "$FTP_CERTS/client.key" -in "$FTP_CERTS/client.crt" -out "$FTP_CERTS/client.pfx"
fi
# cert-sync makes Mono's trust store hold just the bundle it is given, so the system's authorities go with it.
cat /etc/ssl/certs/ca-certificates.crt "$FTP_CERTS/server.crt" > "$FTP_CERTS/trust.crt"
cert-sync --quiet "$FTP_CERTS/trust.crt"
if ! certmgr -list -c -m My | grep "EFI stand-in client" > /dev/null
then
	certmgr -add -c -m -p "$CERT_PASSWORD" My "$FTP_CERTS/client.pfx"
	certmgr -importKey -c -m -p "$CERT_PASSWORD" My "$FTP_CERTS/client.pfx"
fi
pkill -f ftps_server.py || true
while pgrep -f ftps_server.py > /dev/null
do
	sleep 0.1
done
nohup /usr/bin/python3 ftps_server.py > "$FTP_LOG" 2>&1 &
for l_try in $(seq 50)
do
	(echo > "/dev/tcp/localhost/$FTP_PORT") 2> /dev/null && exit 0
	sleep 0.2
done
echo "The FTPS stand-in did not start; see $FTP_LOG" >&2
exit 1

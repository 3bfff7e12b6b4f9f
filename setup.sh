#!/bin/sh
# Installs what BrireRex needs to build, run and be tested on Debian (as root), and starts CUPS.
set -e
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb cups cups-client printer-driver-cups-pdf libcups2-dev ca-certificates-mono openssl
service cups start
lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
# The web panel stand-in's certificate for localhost, trusted by this machine and by Mono.
if [ ! -f /usr/local/share/ca-certificates/brirerex-panel.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout /etc/ssl/private/brirerex-panel.key -out /usr/local/share/ca-certificates/brirerex-panel.crt
  update-ca-certificates
fi

#!/usr/bin/env bash
# Setup of the shop's stand-in: the certificate that its proxy presents for the shop's hosts
# (certificate.pfx beside this script), trusted by Mono for this user. Chromium is told to accept it
# with --ignore-certificate-errors through WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS.
set -euo pipefail
cd "$(dirname "$0")"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Shop stand-in $(date +%s%N)" \
  -addext "subjectAltName=DNS:taobao.com,DNS:*.taobao.com,DNS:*.m.taobao.com,DNS:tmall.com,DNS:*.tmall.com" \
  -addext "basicConstraints=critical,CA:TRUE" -keyout certificate.key -out certificate.pem 2>/dev/null
openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass: \
  -inkey certificate.key -in certificate.pem -out certificate.pfx
# Each certificate has its own subject: Mono's store names a certificate after its subject.
cert-sync --user certificate.pem > /dev/null

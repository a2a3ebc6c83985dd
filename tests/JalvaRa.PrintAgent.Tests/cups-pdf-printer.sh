#!/usr/bin/env bash
# Stands in for the label and A4 printers (devices): the CUPS PDF queue JalvaRa-PDF (cups-pdf:/), as
# stubs/with-stand-ins.sh sets it up; added here where missing. What it prints lands as a PDF in the
# cups-pdf output folder (Out in /etc/cups/cups-pdf.conf; /root/PDF for root).
# Needs root and the Debian packages cups and printer-driver-cups-pdf.
set -euo pipefail
if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
  cupsd
  for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.2; done
fi
lpstat -p JalvaRa-PDF >/dev/null 2>&1 ||
  lpadmin -p JalvaRa-PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null

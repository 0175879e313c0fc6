#!/usr/bin/env bash
# Installs, as root on a Debian machine, what the tests need, and sets up the stand-ins for what
# these machines lack; safe to run again. The stand-ins:
#  - a printer: CUPS with cups-pdf's virtual printer, a default queue named PDF, which writes
#    each job as a PDF into $HOME/PDF;
#  - the Windows spooler: stubs/winspool, built here as libwinspool.drv.so, which the test project
#    copies beside its assembly;
#  - the Windows Fonts folder: Debian's Liberation fonts linked into ~/.fonts (the Fonts folder
#    on Linux) under the file names of Segoe UI, Consolas and Arial that the PDF font resolver asks for.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

packages="libgdiplus cups printer-driver-cups-pdf libcups2-dev gcc fonts-liberation"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# Without systemd nothing starts the scheduler or creates the queue.
running() { lpstat -r 2>/dev/null | grep -qx "scheduler is running"; }
running || /usr/sbin/cupsd
for _ in $(seq 50); do running && break; sleep 0.2; done
lpstat -p PDF >/dev/null 2>&1 ||
    lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -o TitlePref=1
lpadmin -d PDF

gcc -shared -fPIC -O2 -o "$here/winspool/libwinspool.drv.so" "$here/winspool/winspool.c" -lcups

fonts=/usr/share/fonts/truetype/liberation
mkdir -p "$HOME/.fonts"
while read -r windows liberation; do
    ln -sf "$fonts/$liberation.ttf" "$HOME/.fonts/$windows.ttf"
done <<'LIST'
segoeui LiberationSans-Regular
segoeuib LiberationSans-Bold
segoeuii LiberationSans-Italic
segoeuiz LiberationSans-BoldItalic
arial LiberationSans-Regular
arialbd LiberationSans-Bold
ariali LiberationSans-Italic
arialbi LiberationSans-BoldItalic
consola LiberationMono-Regular
consolab LiberationMono-Bold
consolai LiberationMono-Italic
LIST

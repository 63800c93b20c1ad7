#!/bin/sh
# Sets up the tools folder of stand-ins (stubs/tools) for Linux: installs Debian's tesseract-ocr
# and tesseract-ocr-eng when missing, and fills stubs/tools/tessdata with a real copy of Debian's
# tessdata (the program refuses links there), and the DejaVu fonts that the tests draw pages with.
# Run as root: sh stubs/setup.sh
set -e
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v tesseract >/dev/null 2>&1 || ! ls /usr/share/tesseract-ocr/*/tessdata/eng.traineddata >/dev/null 2>&1 ||
   [ ! -f /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq tesseract-ocr tesseract-ocr-eng fonts-dejavu-core >/dev/null
fi
source=$(ls -d /usr/share/tesseract-ocr/*/tessdata | sort | tail -n 1)
rm -rf "$here/tools/tessdata"
cp -R "$source" "$here/tools/tessdata"
chmod +x "$here/tools/tesseract.exe" "$here/tools/p2s.exe"
echo "stubs/tools ready: tessdata copied from $source"

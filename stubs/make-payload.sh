#!/bin/bash
# Stand-in for the vendor's signed ISO payload, which can't be had. Usage: make-payload.sh OUTDIR
# Packs a blank placeholder isolinux/isolinux.bin and a plain drm_files/apply_bundles.sh with gcab,
# signs the cab with a signer certificate made here, and writes it to OUTDIR/plugins/DTK/, with the
# signer's CA certificate in OUTDIR/trusted_signers.pem.
set -e
strOut=$1
strWork=$(mktemp -d)
trap 'rm -rf "$strWork"' EXIT
mkdir -p "$strWork/iso/isolinux" "$strWork/iso/drm_files" "$strOut/plugins/DTK"
head -c 2048 /dev/zero > "$strWork/iso/isolinux/isolinux.bin"
cat > "$strWork/iso/drm_files/apply_bundles.sh" <<'SCRIPT'
#!/bin/sh
# Applies every bundle in the repository folder beside this script.
for strBundle in "$(dirname "$0")"/repository/*; do
    echo "Applying $strBundle"
done
SCRIPT
(cd "$strWork/iso" && gcab -c "$strWork/payload.cab" isolinux/isolinux.bin drm_files/apply_bundles.sh)
cd "$strWork"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Stand-in payload CA" -keyout ca.key -out ca.pem 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=Stand-in payload signer" -keyout signer.key -out signer.csr 2>/dev/null
printf 'extendedKeyUsage=codeSigning\n' > signer.ext
openssl x509 -req -days 3650 -in signer.csr -CA ca.pem -CAkey ca.key -CAcreateserial -extfile signer.ext -out signer.pem 2>/dev/null
osslsigncode sign -certs signer.pem -key signer.key -in payload.cab -out payload-signed.cab > /dev/null
cd - > /dev/null
cp "$strWork/payload-signed.cab" "$strOut/plugins/DTK/isopayload.cab"
cp "$strWork/ca.pem" "$strOut/trusted_signers.pem"

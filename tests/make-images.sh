#!/usr/bin/env bash
# Makes the disk images the tests read, with real tools, into the folder given (default
# tests/.images). The images are defined in tests/images/*.sh; an image folder is made
# again only when its definition changes.
# Needs: qemu-utils fdisk gdisk dosfstools mtools ntfs-3g exfatprogs.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$(mkdir -p "${1:-$here/.images}" && cd "${1:-$here/.images}" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

# part_ntfs IMAGE SIZE_MIB START_SECTOR LABEL: a fresh NTFS volume as a partition image.
part_ntfs() { truncate -s "$2M" "$1"; mkntfs -Q -F -q -p "$3" -L "$4" "$1" 2>/dev/null; }
# part_fat IMAGE SIZE_MIB BITS LABEL: a fresh FAT16 or FAT32 volume as a partition image.
part_fat() { truncate -s "$2M" "$1"; mkfs.fat -F "$3" -n "$4" "$1" >/dev/null; }
# put DISK PARTITION_IMAGE START_SECTOR: writes a partition image into a raw disk.
put() { dd if="$2" of="$1" bs=512 seek="$3" conv=notrunc status=none; }
# sparse RAW FOLDER: a monolithicSparse VMDK with every grain allocated, in disk order, so a
# partition lies linearly in the file.
sparse() { qemu-img convert -S 0 -f raw -O vmdk -o subformat=monolithicSparse "$1" "$2/disk.vmdk"; }
# flat RAW FOLDER: a monolithicFlat VMDK (descriptor disk.vmdk + disk-flat.vmdk).
flat() { qemu-img convert -f raw -O vmdk -o subformat=monolithicFlat "$1" "$2/disk.vmdk"; }

# image NAME FUNCTION: FUNCTION fills the folder given to it; the result becomes $out/NAME.
image() {
    local stamp
    stamp=$(cat "$here/make-images.sh" "$definition" | md5sum)
    [ "$(cat "$out/$1/.stamp" 2>/dev/null)" = "$stamp" ] && return
    rm -rf "${out:?}/$1" "${work:?}"/*
    mkdir -p "$work/$1"
    (cd "$work" && "$2" "$work/$1")
    echo "$stamp" > "$work/$1/.stamp"
    mv "$work/$1" "$out/$1"
}

for definition in "$here"/images/*.sh; do
    # shellcheck source=/dev/null
    source "$definition"
done

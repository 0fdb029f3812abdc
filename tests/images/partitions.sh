# Partition listing and the advanced discovery walk on 64 MiB disks. Uses mbr.sh's
# mbr_ntfs_fat32 (NTFS 20 MiB at sector 2048, FAT32 type 0x0C at sector 43008).

flat_mbr() { mbr_ntfs_fat32; flat raw.img "$1"; }

# Primary NTFS 20 MiB at 2048; extended 0x0F from 43008 holding a logical NTFS (10 MiB at 45056)
# and a logical FAT16 (type 0x0E, 16 MiB at 67584).
flat_extended() {
    part_ntfs ntfs.img 20 2048 PRIMARY
    part_ntfs logical.img 10 45056 LOGICAL
    part_fat fat.img 16 16 FAT16VOL
    truncate -s 64M raw.img
    printf 'label: dos\nstart=2048, size=40960, type=7\nstart=43008, type=f\nstart=45056, size=20480, type=7\nstart=67584, size=32768, type=e\n' | sfdisk -q raw.img
    put raw.img ntfs.img 2048
    put raw.img logical.img 45056
    put raw.img fat.img 67584
    flat raw.img "$1"
}

# Four primary entries: NTFS 20 MiB at 2048, extended 0x0F at 43008 holding flat_extended's two
# logical drives, then NTFS 8 MiB at 100352 and NTFS 7 MiB at 116736 after the extended slot.
four_primaries() {
    part_ntfs ntfs.img 20 2048 PRIMARY
    part_ntfs logical.img 10 45056 LOGICAL
    part_fat fat.img 16 16 FAT16VOL
    part_ntfs third.img 8 100352 THIRD
    part_ntfs fourth.img 7 116736 FOURTH
    truncate -s 64M raw.img
    printf 'label: dos\nraw.img1 : start=2048, size=40960, type=7\nraw.img2 : start=43008, size=57344, type=f\nraw.img3 : start=100352, size=16384, type=7\nraw.img4 : start=116736, type=7\nraw.img5 : start=45056, size=20480, type=7\nraw.img6 : start=67584, size=32768, type=e\n' | sfdisk -q raw.img
    put raw.img ntfs.img 2048
    put raw.img logical.img 45056
    put raw.img fat.img 67584
    put raw.img third.img 100352
    put raw.img fourth.img 116736
}
# Two such disks in one folder.
sparse_extended() {
    four_primaries
    sparse raw.img "$1"
    qemu-img convert -S 0 -f raw -O vmdk -o subformat=monolithicSparse raw.img "$1/second.vmdk"
}
two_gb_extended() { four_primaries; qemu-img convert -S 0 -f raw -O vmdk -o subformat=twoGbMaxExtentSparse raw.img "$1/disk.vmdk"; }

# Two NTFS-typed entries over unformatted space (as BitLocker volumes look), then FAT32.
unformatted_ntfs() {
    part_fat fat.img 43 32 FATVOL
    truncate -s 64M raw.img
    printf 'label: dos\nstart=2048, size=20480, type=7\nstart=22528, size=20480, type=7\nstart=43008, type=c\n' | sfdisk -q raw.img
    put raw.img fat.img 43008
    flat raw.img "$1"
}

# GPT: NTFS 20 MiB at 2048 named "NTFS data", FAT32 42 MiB at 43008 named "FAT data".
gpt_raw() {
    part_ntfs ntfs.img 20 2048 NTFSVOL
    part_fat fat.img 42 32 FATVOL
    truncate -s 64M raw.img
    sgdisk -o -n 1:2048:+20M -t 1:0700 -c 1:"NTFS data" -n 2:43008:+42M -t 2:0700 -c 2:"FAT data" raw.img >/dev/null
    put raw.img ntfs.img 2048
    put raw.img fat.img 43008
}
flat_gpt() { gpt_raw; flat raw.img "$1"; }
sparse_gpt() { gpt_raw; sparse raw.img "$1"; }

# twoGbMaxExtentSparse: descriptor disk.vmdk and one extent disk-s001.vmdk, grains in disk order.
# The disk grows to 72 MiB for a third entry, an empty extended partition (0x0F) at 131072.
two_gb_sparse() {
    mbr_ntfs_fat32
    truncate -s 72M raw.img
    printf 'start=131072, type=f\n' | sfdisk -q --append raw.img
    qemu-img convert -S 0 -f raw -O vmdk -o subformat=twoGbMaxExtentSparse raw.img "$1/disk.vmdk"
}

# The same disk with its zero grains left out, so the extent holds less than 32 MiB.
two_gb_small() { mbr_ntfs_fat32; qemu-img convert -f raw -O vmdk -o subformat=twoGbMaxExtentSparse raw.img "$1/disk.vmdk"; }

# Two subfolders with one disk each and nothing in the folder itself.
subfolders() {
    mbr_ntfs_fat32
    mkdir "$1/a" "$1/b"
    sparse raw.img "$1/a"
    flat raw.img "$1/b"
}

not_vmdk() { echo "these are not the disks you are looking for" > "$1/notes.vmdk"; }

# The NTFS entry is gone from the MBR; only the FAT32 entry is left, the NTFS volume stays.
lost_partition() {
    mbr_ntfs_fat32
    printf 'label: dos\nstart=43008, type=c\n' | sfdisk -q --wipe never raw.img 2>/dev/null
    flat raw.img "$1"
}

# unsupported_flat RAW FOLDER [NAME]: a monolithicFlat VMDK (NAME.vmdk, default disk.vmdk) whose
# descriptor gives a createType the reader does not handle.
unsupported_flat() {
    qemu-img convert -f raw -O vmdk -o subformat=monolithicFlat "$1" "$2/${3:-disk}.vmdk"
    sed -i 's/createType="monolithicFlat"/createType="fullDevice"/' "$2/${3:-disk}.vmdk"
}

# A descriptor whose createType the reader does not handle, over a raw extent.
unsupported() {
    truncate -s 64M raw.img
    unsupported_flat raw.img "$1"
}

# The same over a disk whose partition table is empty and whose NTFS volume (at 1 MiB) remains.
unsupported_deleted() {
    part_ntfs ntfs.img 20 2048 DELETED
    truncate -s 64M raw.img
    printf 'label: dos\n' | sfdisk -q raw.img
    put raw.img ntfs.img 2048
    unsupported_flat raw.img "$1"
}

# The same with three NTFS volumes left over: at sector 2047 (its boot sector ends the first MiB),
# at 16128 (a cylinder start, inside a MiB) and at 65536 (32 MiB, where a search range ends). Each
# gets a serial number of its own (mkntfs seeds it from the clock).
unsupported_deleted3() {
    part_ntfs a.img 6 2047 DEL1
    part_ntfs b.img 8 16128 DEL2
    part_ntfs c.img 8 65536 DEL3
    for v in a b c; do ntfslabel -q --new-serial="$(printf '%016x' "0x${v}d")" $v.img >/dev/null; done
    truncate -s 64M raw.img
    printf 'label: dos\n' | sfdisk -q raw.img
    put raw.img a.img 2047
    put raw.img b.img 16128
    put raw.img c.img 65536
    unsupported_flat raw.img "$1"
}

# The same with a FAT16 volume left over at sector 2048 and a FAT32 one at 73728.
unsupported_deleted_fat() {
    part_fat a.img 34 16 DEL4
    part_fat b.img 48 32 DEL5
    truncate -s 96M raw.img
    printf 'label: dos\n' | sfdisk -q raw.img
    put raw.img a.img 2048
    put raw.img b.img 73728
    unsupported_flat raw.img "$1"
}

# Two disks of that type in one folder, each with a copy of an NTFS volume at 1 MiB.
unsupported_two() {
    part_ntfs ntfs.img 8 2048 DELETED
    truncate -s 24M raw.img
    printf 'label: dos\n' | sfdisk -q raw.img
    put raw.img ntfs.img 2048
    for d in d1 d2; do
        unsupported_flat raw.img "$1" $d
    done
}

# Disks whose first entry is typed NTFS (0x07) but holds no volume, the second a FAT16 volume: two
# sparse disks here beside a flat one without partitions, a flat one in sub/, another in sub/deeper/.
unformatted() {
    part_fat fat.img 16 16 FAT16VOL
    truncate -s 24M raw.img blank.img
    printf 'label: dos\nstart=2048, size=8192, type=7\nstart=10240, size=32768, type=e\n' | sfdisk -q raw.img
    printf 'label: dos\n' | sfdisk -q blank.img
    put raw.img fat.img 10240
    for d in a b; do qemu-img convert -S 0 -f raw -O vmdk -o subformat=monolithicSparse raw.img "$1/$d.vmdk"; done
    qemu-img convert -f raw -O vmdk -o subformat=monolithicFlat blank.img "$1/c.vmdk"
    mkdir -p "$1/sub/deeper"
    flat raw.img "$1/sub"
    flat raw.img "$1/sub/deeper"
}

image flat-mbr flat_mbr
image flat-extended flat_extended
image flat-gpt flat_gpt
image sparse-extended sparse_extended
image two-gb-extended two_gb_extended
image unformatted-ntfs unformatted_ntfs
image sparse-gpt sparse_gpt
image two-gb-sparse two_gb_sparse
image two-gb-small two_gb_small
image subfolders subfolders
image not-vmdk not_vmdk
image lost-partition lost_partition
image unsupported unsupported
image unsupported-deleted unsupported_deleted
image unsupported-deleted3 unsupported_deleted3
image unsupported-deleted-fat unsupported_deleted_fat
image unformatted unformatted
image unsupported-two unsupported_two

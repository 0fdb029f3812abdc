# Partition tables on a 64 MiB disk: NTFS (type 0x07, 20 MiB at sector 2048) and FAT32 (type 0x0C).

# mbr_ntfs_fat32: writes raw.img in the working folder.
mbr_ntfs_fat32() {
    part_ntfs ntfs.img 20 2048 NTFSVOL
    part_fat fat.img 43 32 FATVOL
    truncate -s 64M raw.img
    printf 'label: dos\nstart=2048, size=40960, type=7\nstart=43008, type=c\n' | sfdisk -q raw.img
    put raw.img ntfs.img 2048
    put raw.img fat.img 43008
}

sparse_mbr() { mbr_ntfs_fat32; sparse raw.img "$1"; }
empty() { :; }

image sparse-mbr sparse_mbr
image empty empty

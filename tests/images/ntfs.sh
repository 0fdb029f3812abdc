# NTFS volumes to scan and read. ntfs-3g's tools have no mkdir or rm, so
# folders are made and a file is deleted through an ntfs-3g (FUSE) mount; files go in with ntfscp.
# The source files are kept in files/ beside the disk to compare what is read back.

# in_ntfs IMAGE COMMAND...: runs COMMAND in the root of the mounted NTFS image.
in_ntfs() {
    local img=$1 pid
    shift
    mkdir -p mnt
    ntfs-3g -o no_detach "$img" mnt >/dev/null 2>&1 &
    pid=$!
    for _ in $(seq 100); do mountpoint -q mnt && break; sleep 0.1; done
    (cd mnt && "$@")
    umount mnt
    wait "$pid"
}

# ntfs_filled IMAGE SIZE_MIB START_SECTOR LABEL: an NTFS volume over non-zero bytes (so a sparse
# VMDK keeps all its grains).
ntfs_filled() {
    head -c "$2M" /dev/zero | tr '\0' '\377' > "$1"
    part_ntfs "$@"
}

# ntfs_disk FOLDER: raw.img with two NTFS partitions: NTFSDATA (32 MiB at sector 2048) holding
# small.txt (resident), docs\big.txt (non-resident), docs\sub\empty.txt, docs\sub\note.txt and
# gone.txt (deleted), and NTFSMORE (8 MiB at sector 67584) holding more.txt.
ntfs_disk() {
    mkdir -p "$1/files"
    printf 'A small file, resident in its MFT record.\n' > "$1/files/small.txt"
    seq 1 50000 > "$1/files/big.txt"
    : > "$1/files/empty.txt"
    printf 'Nested two folders down.\n' > "$1/files/note.txt"
    seq 1 5000 > "$1/files/gone.txt"
    printf 'On the second partition.\n' > "$1/files/more.txt"

    ntfs_filled data.img 32 2048 NTFSDATA
    in_ntfs data.img mkdir -p docs/sub
    ntfscp -q data.img "$1/files/small.txt" small.txt
    ntfscp -q data.img "$1/files/big.txt" docs/big.txt
    ntfscp -q data.img "$1/files/empty.txt" docs/sub/empty.txt
    ntfscp -q data.img "$1/files/note.txt" docs/sub/note.txt
    ntfscp -q data.img "$1/files/gone.txt" gone.txt
    in_ntfs data.img rm gone.txt
    ntfs_filled more.img 8 67584 NTFSMORE
    ntfscp -q more.img "$1/files/more.txt" more.txt

    truncate -s 48M raw.img
    printf 'label: dos\nstart=2048, size=65536, type=7\nstart=67584, size=16384, type=7\n' | sfdisk -q raw.img
    put raw.img data.img 2048
    put raw.img more.img 67584
}

ntfs_sparse() { ntfs_disk "$1"; sparse raw.img "$1"; }
ntfs_flat() { ntfs_disk "$1"; flat raw.img "$1"; }

image ntfs-sparse ntfs_sparse
image ntfs-flat ntfs_flat

# ntfs_large FOLDER: a flat disk with one 2 GiB NTFS partition (LARGE), long to sweep for MFT
# records; the flat extent stays sparse on the host.
ntfs_large() {
    part_ntfs large.img 2048 2048 LARGE
    truncate -s 2049M raw.img
    printf 'label: dos\nstart=2048, type=7\n' | sfdisk -q raw.img
    dd if=large.img of=raw.img bs=1M seek=1 conv=notrunc,sparse status=none
    flat raw.img "$1"
}

image ntfs-large ntfs_large

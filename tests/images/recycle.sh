# Recycle bins and NTFS left under a re-formatted FAT32 volume (cross-format), on one
# monolithicFlat disk. Uses in_ntfs from ntfs.sh (sourced before this file). Sources in files/.
#   p1 BINNTFS (NTFS, 8 MiB at 2048), p2 NEWFAT (FAT32, 48 MiB at 18432): each holds
#   $RECYCLE.BIN\<SID>\ with $IABC123.txt + $RABC123.txt (was C:\Docs\report.txt) and
#   $IXYZ789 (version 1) + the folder $RXYZ789 (was C:\Users\me\Projects) holding notes.txt and
#   inner\deep.txt, and $RLONE00.txt without its $I.
#   p2 was first NTFS (OLDNTFS): 800 empty files in fill\ (so the MFT reaches past the FAT32
#   tables), then top.txt, docs\report.txt and docs\sub\big.txt; then mkfs.fat, and keep.txt.
export MTOOLS_SKIP_CHECK=1
sid='S-1-5-21-3623811015-3361044348-30300820-1013'

# i_record VERSION ORIGINAL_PATH SIZE: a $I record: version, original size, deletion time
# (FILETIME), then the UTF-16 path: version 1 (Vista, 7) in a 520-byte field, version 2
# (Windows 10) after its length in characters, NUL included.
i_record() {
    python3 -c 'import struct,sys; v,p,n=int(sys.argv[1]),sys.argv[2]+"\0",int(sys.argv[3]); b=p.encode("utf-16-le")
sys.stdout.buffer.write(struct.pack("<qqq",v,n,133500000000000000)+(struct.pack("<i",len(p))+b if v==2 else b.ljust(520,b"\0")))' "$@"
}

# recycle_files FOLDER: the recycle bin's tree, as Windows leaves it, under FOLDER/bin.
recycle_files() {
    local bin="$1/bin/\$RECYCLE.BIN/$sid"
    mkdir -p "$bin/\$RXYZ789/inner"
    printf 'The report, deleted to the recycle bin.\n' > "$bin/\$RABC123.txt"
    i_record 2 'C:\Docs\report.txt' 40 > "$bin/\$IABC123.txt"
    printf 'Notes of a deleted folder.\n' > "$bin/\$RXYZ789/notes.txt"
    printf 'One folder further down.\n' > "$bin/\$RXYZ789/inner/deep.txt"
    printf 'Its $I is gone.\n' > "$bin/\$RLONE00.txt"
    i_record 1 'C:\Users\me\Projects' 4096 > "$bin/\$IXYZ789"
}

recycle_disk() {
    mkdir -p "$1/files/docs/sub"
    recycle_files "$1/files"
    part_ntfs bin.img 8 2048 BINNTFS
    in_ntfs bin.img cp -r "$1/files/bin/\$RECYCLE.BIN" .

    printf 'At the root of the old NTFS volume.\n' > "$1/files/top.txt"
    printf 'A report on the old NTFS volume.\n' > "$1/files/docs/report.txt"
    seq 1 20000 > "$1/files/docs/sub/big.txt"
    printf 'On the new FAT32 volume.\n' > "$1/files/keep.txt"
    part_ntfs fat.img 48 18432 OLDNTFS
    in_ntfs fat.img sh -c 'mkdir fill && (cd fill && seq -f f%04g 800 | xargs touch) && mkdir -p docs/sub'
    ntfscp -q fat.img "$1/files/top.txt" top.txt
    ntfscp -q fat.img "$1/files/docs/report.txt" docs/report.txt
    ntfscp -q fat.img "$1/files/docs/sub/big.txt" docs/sub/big.txt
    mkfs.fat -F 32 -n NEWFAT fat.img >/dev/null
    mcopy -i fat.img "$1/files/keep.txt" ::/
    mcopy -s -i fat.img "$1/files/bin/\$RECYCLE.BIN" ::/

    truncate -s 58M raw.img
    printf 'label: dos\nstart=2048, size=16384, type=7\nstart=18432, size=98304, type=c\n' | sfdisk -q raw.img
    put raw.img bin.img 2048
    put raw.img fat.img 18432
    flat raw.img "$1"
}

image recycle recycle_disk

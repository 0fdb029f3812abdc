# FAT16 and FAT32 volumes filled with mtools, on monolithicFlat disks. Each image folder keeps the
# files copied in under source/ (same paths as on the volume) for the tests to compare with.
export MTOOLS_SKIP_CHECK=1

# fat_fill VOLUME SOURCE: nested folders, long names, files of one and of many clusters, an empty
# file, a fragmented file, and Deleted File.bin, written and then deleted with mdel.
fat_fill() {
    mkdir -p "$2/Docs/Nested Folder" "$2/Pictures"
    head -c 300 /dev/urandom > "$2/small.txt"
    : > "$2/empty.dat"
    head -c 150000 /dev/urandom > "$2/A Long File Name With Spaces.bin"
    head -c 5000 /dev/urandom > "$2/Docs/readme.md"
    head -c 70000 /dev/urandom > "$2/Docs/Nested Folder/deep file.txt"
    head -c 9000 /dev/urandom > "$2/Pictures/Holiday Photo 2024.jpeg"
    head -c 40000 /dev/urandom > "$2/fragmented.bin"
    head -c 12000 /dev/urandom > "$2/Deleted File.bin"
    head -c 8000 /dev/urandom > gap.bin
    mmd -i "$1" ::/Docs "::/Docs/Nested Folder" ::/Pictures
    mcopy -i "$1" "$2/small.txt" "$2/empty.dat" "$2/A Long File Name With Spaces.bin" ::/
    mcopy -i "$1" "$2/Docs/readme.md" ::/Docs/
    mcopy -i "$1" "$2/Docs/Nested Folder/deep file.txt" "::/Docs/Nested Folder/"
    # A hole left by gap.bin before Holiday Photo makes fragmented.bin take two runs.
    mcopy -i "$1" gap.bin ::/Docs/
    mcopy -i "$1" "$2/Pictures/Holiday Photo 2024.jpeg" ::/Pictures/
    mdel -i "$1" ::/Docs/gap.bin
    mcopy -i "$1" "$2/fragmented.bin" "$2/Deleted File.bin" ::/
    mdel -i "$1" "::/Deleted File.bin"
}

# fat_flat: a disk with a FAT16 partition (type 0x0E) and a FAT32 partition (type 0x0C).
fat_flat() {
    mkdir -p "$1/source/fat16" "$1/source/fat32"
    part_fat fat16.img 32 16 FAT16VOL
    part_fat fat32.img 48 32 FAT32VOL
    fat_fill fat16.img "$1/source/fat16"
    fat_fill fat32.img "$1/source/fat32"
    truncate -s 90M raw.img
    printf 'label: dos\nstart=2048, size=65536, type=e\nstart=67584, type=c\n' | sfdisk -q raw.img
    put raw.img fat16.img 2048
    put raw.img fat32.img 67584
    flat raw.img "$1"
}

# fat32_reformatted: a filled FAT32 volume quick-formatted again with mkfs.fat: the FATs and the
# root directory are new, the old subfolders' clusters are still in the data area.
fat32_reformatted() {
    mkdir -p "$1/source"
    part_fat fat32.img 48 32 OLDVOL
    fat_fill fat32.img "$1/source"
    mkfs.fat -F 32 -n NEWVOL fat32.img >/dev/null
    truncate -s 50M raw.img
    printf 'label: dos\nstart=2048, type=c\n' | sfdisk -q raw.img
    put raw.img fat32.img 2048
    flat raw.img "$1"
}

image fat-flat fat_flat
image fat32-reformatted fat32_reformatted

# One exFAT partition (MBR type 0x07, 32 MiB at sector 2048) on a 40 MiB monolithicSparse disk.
# No Debian tool copies files into exFAT without mounting, so exfat_put writes a few entry sets
# into the fresh volume itself, following the exFAT layout (4 KiB clusters from mkfs.exfat):
#   \Docs                              folder, cluster 6, NoFatChain
#   \Docs\a rather long file name.txt  3 clusters chained in the FAT: 9 -> 7 -> 11
#   \big.bin                           5 clusters from 12, NoFatChain
#   \gone.txt                          deleted entry set (in-use bits clear), cluster 20
# Each file's content also goes to <folder>/<name>.data, for comparison.

# exfat_put VOLUME FOLDER
exfat_put() {
    python3 - "$1" "$2" <<'EOF'
import os, random, struct, sys
f = open(sys.argv[1], 'r+b')
bs = f.read(512)
fat, _, heap, _, root = struct.unpack_from('<IIIII', bs, 80)
bps = 1 << bs[108]; cs = bps << bs[109]
at = lambda c: heap * bps + (c - 2) * cs
def put(offset, data): f.seek(offset); f.write(data)
f.seek(at(root)); rootdir = f.read(cs)
bitmap = struct.unpack_from('<I', rootdir, [i for i in range(0, cs, 32) if rootdir[i] == 0x81][0] + 20)[0]
free = [i for i in range(0, cs, 32) if rootdir[i] == 0][0]
def use(clusters):
    for c in clusters:
        f.seek(at(bitmap) + (c - 2) // 8); b = f.read(1)[0]
        put(at(bitmap) + (c - 2) // 8, bytes([b | 1 << (c - 2) % 8]))
def chk(data, h, skip=()):
    for i, b in enumerate(data):
        if i not in skip: h = (((h >> 1) | (h & 1) << 15) + b) & 0xFFFF
    return h
def entry_set(name, attr, first, size, nofat, deleted=False):
    stamp = (44 << 25) | (5 << 21) | (17 << 16) | (10 << 11) | (20 << 5) | 15
    e = bytearray(struct.pack('<BBHHHIII', 0x85, 1 + (len(name) + 14) // 15, 0, attr, 0, stamp, stamp, stamp).ljust(32, b'\0'))
    e += struct.pack('<BBBBHHQIIQ', 0xC0, 1 | (2 if nofat else 0), 0, len(name), chk(name.upper().encode('utf-16-le'), 0), 0, size, 0, first, size)
    units = name.encode('utf-16-le')
    for i in range(0, len(units), 30):
        e += struct.pack('<BB', 0xC1, 0) + units[i:i + 30].ljust(30, b'\0')
    struct.pack_into('<H', e, 2, chk(e, 0, (2, 3)))
    for i in range(0, len(e) if deleted else 0, 32):
        e[i] &= 0x7F
    return bytes(e)
rnd = random.Random(7)
def content(name, size):
    data = bytes(rnd.getrandbits(8) for _ in range(size))
    open(os.path.join(sys.argv[2], name + '.data'), 'wb').write(data)
    return data
chained, chain = 'a rather long file name.txt', [9, 7, 11]
data = content(chained, 2 * cs + 1000)
for i, c in enumerate(chain):
    put(at(c), data[i * cs:(i + 1) * cs])
    put(fat * bps + 4 * c, struct.pack('<I', chain[i + 1] if i + 1 < len(chain) else 0xFFFFFFFF))
put(at(6), entry_set(chained, 0x20, chain[0], len(data), False).ljust(cs, b'\0'))
big = content('big.bin', 4 * cs + 123)
put(at(12), big)
gone = content('gone.txt', 3000)
put(at(20), gone)
put(at(root) + free, entry_set('Docs', 0x10, 6, cs, True) + entry_set('big.bin', 0x20, 12, len(big), True)
    + entry_set('gone.txt', 0x20, 20, len(gone), True, True))
use([6] + chain + list(range(12, 17)))
EOF
}

exfat_sparse() {
    truncate -s 32M exfat.img
    mkfs.exfat -L EXFATVOL exfat.img >/dev/null
    exfat_put exfat.img "$1"
    truncate -s 40M raw.img
    printf 'label: dos\nstart=2048, size=65536, type=7\n' | sfdisk -q raw.img
    put raw.img exfat.img 2048
    sparse raw.img "$1"
}

image sparse-exfat exfat_sparse

# Dynamic (LDM) disks, 64 MiB. No Linux tool writes an LDM database, so ldm_db writes one from the
# on-disk format. The GPT disks carry LDM type GUIDs (sgdisk 4201 metadata, 4200 data) or, static,
# Microsoft reserved and basic data ones (0c01, 0700).

# ldm_db RAW: public region sectors 2048..129023, private region the last 2048 sectors: PRIVHEAD at
# sector 6, TOCBLOCK at private+1 and +2, VMDB at private+17 with 128-byte VBLKs from byte 512:
# disk group, disk "Disk1", volume "Volume1" (mount hint E:), a concatenated component with one
# extent 2048 sectors into the public region, 40960 sectors long. Numbers are big-endian.
ldm_db() { python3 - "$1" <<'PY'
import struct, sys, uuid
pub, pub_size, priv, start, size = 2048, 126976, 129024, 2048, 40960
dg, disk, vol = (uuid.uuid5(uuid.NAMESPACE_OID, n) for n in ('dg', 'disk', 'vol'))
def num(v): b = v.to_bytes((v.bit_length() + 7) // 8, 'big'); return bytes([len(b)]) + b
def s(t): return bytes([len(t)]) + t.encode()
def sector(*fields):  # (offset, struct format, values...)
    b = bytearray(512)
    for off, fmt, *v in fields: struct.pack_into(fmt, b, off, *v)
    return bytes(b)
def vblk(seq, rtype, flags, data):  # head: magic, sequence, group, number in group, count
    return (b'VBLK' + struct.pack('>IIHHHBBI', seq, seq, 0, 1, 0, flags, rtype, len(data)) + data).ljust(128, b'\0')
privhead = sector((0, '>8sIHH', b'PRIVHEAD', 0, 2, 12), (0x30, '64s', str(disk).encode()),
                  (0xB0, '64s', str(dg).encode()), (0xF0, '31s', b'TestDg0'),
                  (0x11B, '>QQQQ', pub, pub_size, priv, 2048))
toc = sector((0, '8s', b'TOCBLOCK'), (0x24, '>8sHQQ', b'config', 0, 17, 1479), (0x46, '>8sHQQ', b'log', 0, 1496, 224))
vmdb = sector((0, '>4sIIIHHH31s64s', b'VMDB', 64, 128, 512, 1, 4, 10, b'TestDg0', str(dg).encode()))
records = [vblk(4, 0x45, 0, num(1) + s('TestDg0') + dg.bytes),
           vblk(5, 0x44, 0, num(2) + s('Disk1') + disk.bytes + bytes(29)),
           vblk(6, 0x51, 0x02, num(3) + s('Volume1') + s('gen') + s('') + b'ACTIVE'.ljust(14, b'\0')
                + bytes([3, 0, 1, 0, 0, 0, 0]) + num(1) + bytes(16) + num(size) + bytes(4) + b'\x07'
                + vol.bytes + s('E:')),
           vblk(7, 0x32, 0, num(4) + s('Volume1-01') + s('ACTIVE') + b'\x02' + bytes(4) + num(1) + bytes(16)
                + num(3) + b'\0'),
           vblk(8, 0x33, 0, num(5) + s('Disk1-01') + bytes(12) + struct.pack('>QQ', start, 0) + num(size)
                + num(4) + num(2))]
records += [vblk(seq, 0, 0, b'')[:14] + bytes(114) for seq in range(9, 64)]  # free: count 0
with open(sys.argv[1], 'r+b') as f:
    for lba, data in ((6, privhead), (priv + 1, toc), (priv + 2, toc), (priv + 17, vmdb + b''.join(records))):
        f.seek(lba * 512); f.write(data)
PY
}

ldm_flat() {
    part_ntfs ntfs.img 20 4096 DYNVOL
    truncate -s 64M raw.img
    printf 'label: dos\nstart=2048, type=42\n' | sfdisk -q raw.img
    put raw.img ntfs.img 4096
    ldm_db raw.img
    flat raw.img "$1"
}

# gpt_disk FOLDER TYPE1 TYPE2: entry 1 at sectors 2048..4095, entry 2 an NTFS volume of 20 MiB
# from sector 4096, with these sgdisk type codes.
gpt_disk() {
    part_ntfs ntfs.img 20 4096 GPTVOL
    truncate -s 64M raw.img
    sgdisk -n 1:2048:4095 -t "1:$2" -n 2:4096:+20M -t "2:$3" raw.img >/dev/null
    put raw.img ntfs.img 4096
    flat raw.img "$1"
}
ldm_gpt() { gpt_disk "$1" 4201 4200; }
ldm_gpt_static() { gpt_disk "$1" 0c01 0700; }

image ldm-flat ldm_flat
image ldm-gpt ldm_gpt
image ldm-gpt-static ldm_gpt_static

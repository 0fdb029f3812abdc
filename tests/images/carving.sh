# Raw carving: 64 MiB of random bytes (fixed seed) holding a BMP, a WAV, a JPEG, an MP3, a
# DOCX and a Word 97-2003 DOC at 1024-byte-aligned offsets, behind a twoGbMaxExtentFlat descriptor
# (a createType the reader does not handle). The files written are kept beside the disk (the
# reader reads *.vmdk only).

# carved_files FOLDER: writes the six files, by the formats' own layouts, into FOLDER.
carved_files() { python3 - "$1" <<'PY'
import io, math, struct, sys, wave, zipfile
out = sys.argv[1]
def save(name, data): open(f'{out}/{name}', 'wb').write(data)

# BMP: 24-bit, 64 x 48, bottom-up rows padded to 4 bytes.
w, h = 64, 48
pixels = b''.join(bytes((x * 4, y * 5, 128)) for y in range(h) for x in range(w))
info = struct.pack('<IiiHHIIiiII', 40, w, h, 1, 24, 0, len(pixels), 2835, 2835, 0, 0)
save('picture.bmp', b'BM' + struct.pack('<IHHI', 54 + len(pixels), 0, 0, 54) + info + pixels)

# WAV: 8 kHz mono 16-bit, half a second of a 440 Hz tone, by the wave module.
buffer = io.BytesIO()
with wave.open(buffer, 'wb') as f:
    f.setnchannels(1); f.setsampwidth(2); f.setframerate(8000)
    f.writeframes(b''.join(struct.pack('<h', int(8000 * math.sin(2 * math.pi * 440 * i / 8000))) for i in range(4000)))
save('tone.wav', buffer.getvalue())

# JPEG: baseline, 8-bit grey, 128 x 128 of flat 8 x 8 blocks (a diagonal ramp), a comment segment
# of 4 KiB so the file spans clusters. Quantisation 1; DC categories 0..11 coded in 4 bits, the AC
# table holds only EOB (code 0).
def segment(marker, body): return bytes((0xFF, marker)) + struct.pack('>H', len(body) + 2) + body
bits, count = '', 0
previous = 0
for by in range(16):
    for bx in range(16):
        dc = (bx + by) * 30 - 450
        diff, previous = dc - previous, dc
        size = abs(diff).bit_length()
        value = diff if diff >= 0 else diff + (1 << size) - 1
        bits += format(size, '04b') + (format(value, f'0{size}b') if size else '') + '0'
bits += '1' * (-len(bits) % 8)
scan = bytes(int(bits[i:i + 8], 2) for i in range(0, len(bits), 8)).replace(b'\xff', b'\xff\x00')
jpeg = (b'\xff\xd8' + segment(0xE0, b'JFIF\0\x01\x01\0\0\x01\0\x01\0\0')
        + segment(0xFE, (b'carving test image ' * 216)[:4096])
        + segment(0xDB, b'\0' + bytes([1] * 64))
        + segment(0xC0, struct.pack('>BHHB', 8, 128, 128, 1) + b'\x01\x11\0')
        + segment(0xC4, b'\x00' + bytes([0, 0, 0, 12] + [0] * 12) + bytes(range(12)))
        + segment(0xC4, b'\x10' + bytes([1] + [0] * 15) + b'\0')
        + segment(0xDA, b'\x01\x01\x00\x00\x3f\x00') + scan + b'\xff\xd9')
save('photo.jpg', jpeg)

# MP3: 12 MPEG-1 layer III frames, 128 kbit/s, 44.1 kHz, mono, no padding (417 bytes each); an
# all-zero side information and main data decode as silence.
save('silence.mp3', (b'\xff\xfb\x90\xc4' + bytes(413)) * 12)

# DOCX: a WordprocessingML package, [Content_Types].xml first.
buffer = io.BytesIO()
with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_DEFLATED) as z:
    z.writestr('[Content_Types].xml', '<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>')
    z.writestr('_rels/.rels', '<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>')
    z.writestr('word/document.xml', '<?xml version="1.0" encoding="UTF-8"?><w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>Carved from raw data.</w:t></w:r></w:p></w:body></w:document>')
save('letter.docx', buffer.getvalue())

# DOC: a version 3 compound file (MS-CFB 2.2-2.6), 512-byte sectors: 0 the FAT, 1 the directory,
# 2-9 the SummaryInformation property set (MS-OLEPS 2.20-2.21; code page, author, last author and
# application name), 10-19 a WordDocument stream. Both streams are 4096 bytes or more, so no mini
# stream.
def lpstr(text): text = text.encode() + b'\0'; return struct.pack('<II', 0x1E, len(text)) + text.ljust(-(-len(text) // 4) * 4, b'\0')
values = [(1, struct.pack('<II', 2, 1252)), (4, lpstr('Carver')), (8, lpstr('Carver')), (0x12, lpstr('Microsoft Office Word'))]
pairs, body = b'', b''
for pid, value in values:
    pairs += struct.pack('<II', pid, 8 + 8 * len(values) + len(body)); body += value
section = struct.pack('<II', 8 + len(pairs) + len(body), len(values)) + pairs + body
summary = (struct.pack('<HHI16sI', 0xFFFE, 0, 0x20006, bytes(16), 1) + bytes.fromhex('E0859FF2F94F6810AB9108002B27B3D9')
           + struct.pack('<I', 48) + section).ljust(4096, b'\0')
word = b'\xec\xa5' + (b'Carved from raw data, Word 97-2003. ' * 139)[:4998]
def entry(name, kind, right, child, start, size):
    name = name.encode('utf-16-le')
    return struct.pack('<64sHBBiii16sI16siI', name, len(name) + 2, kind, 1, -1, right, child, bytes(16), 0, bytes(16), start, size) + bytes(4)
directory = entry('Root Entry', 5, -1, 1, -2, 0) + entry('WordDocument', 2, 2, -1, 10, len(word)) + entry('\x05SummaryInformation', 2, -1, -1, 2, len(summary)) + bytes(128)
fat = [0xFFFFFFFD, 0xFFFFFFFE] + list(range(3, 10)) + [0xFFFFFFFE] + list(range(11, 20)) + [0xFFFFFFFE]
fat = struct.pack('<128I', *(fat + [0xFFFFFFFF] * (128 - len(fat))))
header = (bytes.fromhex('D0CF11E0A1B11AE1') + bytes(16) + struct.pack('<HHHHH6xIIIIIIIII', 0x3E, 3, 0xFFFE, 9, 6, 0, 1, 1, 0, 4096, 0xFFFFFFFE, 0, 0xFFFFFFFE, 0)
          + struct.pack('<109I', 0, *([0xFFFFFFFF] * 108)))
save('report.doc', header + fat + directory + summary + word.ljust(5120, b'\0'))
PY
}

# raw_carving FOLDER: the random disk with the files at their offsets (in KiB), JPEG across the
# 32 MiB read of DataCaving.
raw_carving() {
    carved_files "$1"
    python3 -c "import random, sys; sys.stdout.buffer.write(random.Random(12).randbytes(64 << 20))" > raw.img
    for entry in picture.bmp:1025 tone.wav:5121 photo.jpg:32766 silence.mp3:40961 letter.docx:50177 report.doc:57345; do
        dd if="$1/${entry%%:*}" of=raw.img bs=1024 seek="${entry##*:}" conv=notrunc status=none
    done
    qemu-img convert -f raw -O vmdk -o subformat=twoGbMaxExtentFlat raw.img "$1/disk.vmdk"
}

image raw-carving raw_carving

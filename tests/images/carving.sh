# Raw carving (J12): 64 MiB of random bytes (fixed seed) holding a BMP, a WAV, a JPEG, an MP3 and
# a DOCX at 1024-byte-aligned offsets, behind a twoGbMaxExtentFlat descriptor (a createType the
# reader does not handle). The files written are kept beside the disk (the reader reads *.vmdk only).

# carved_files FOLDER: writes the five files, by the formats' own layouts, into FOLDER.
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
PY
}

# raw_carving FOLDER: the random disk with the files at their offsets (in KiB), JPEG across the
# 32 MiB read of DataCaving.
raw_carving() {
    carved_files "$1"
    python3 -c "import random, sys; sys.stdout.buffer.write(random.Random(12).randbytes(64 << 20))" > raw.img
    for entry in picture.bmp:1025 tone.wav:5121 photo.jpg:32766 silence.mp3:40961 letter.docx:50177; do
        dd if="$1/${entry%%:*}" of=raw.img bs=1024 seek="${entry##*:}" conv=notrunc status=none
    done
    qemu-img convert -f raw -O vmdk -o subformat=twoGbMaxExtentFlat raw.img "$1/disk.vmdk"
}

image raw-carving raw_carving

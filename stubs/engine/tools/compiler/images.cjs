/*
 * Stand-in for the compiler engine's output writers (the real engine ships as compiled bytecode
 * that can't be had). Each writer lays a packed payload into the container its target uses: a
 * C64 CRT of EasyFlash or Magic Desk size, an Atari CAR, a 1541 D64 holding one file, or a plain
 * image of fixed capacity. The payload is stored after a "SGC" mark and its length; unused space
 * is $FF as on erased flash. A payload that does not fit fails with a message.
 */
'use strict';

/** C64 cartridge formats: chip count, chip size and whether chips alternate ROML/ROMH banks (EasyFlash). */
const C64_FORMATS = {
    EasyFlash1M: { chips: 128, chipBytes: 8192, easyFlash: true },
    EasyFlash2M: { chips: 256, chipBytes: 8192, easyFlash: true },
    EasyFlash4M: { chips: 512, chipBytes: 8192, easyFlash: true },
    MagicDesk2M: { chips: 128, chipBytes: 16384, easyFlash: false }
};

/** The payload behind its mark and length, as the stand-in runtimes would find it. */
function framed(payload) {
    const head = Buffer.alloc(7);
    head.write('SGC', 0, 'latin1');
    head.writeUInt32LE(payload.length, 3);
    return Buffer.concat([head, payload]);
}

/** Fills a capacity with the framed payload and $FF, or throws naming the container. */
function filled(payload, capacity, container) {
    const data = framed(payload);
    if (data.length > capacity)
        throw new Error(`The prepared game needs ${data.length} bytes and does not fit the ${container} (${capacity} bytes).`);
    const image = Buffer.alloc(capacity, 0xff);
    data.copy(image);
    return image;
}

const c64Capacity = format => C64_FORMATS[format].chips * C64_FORMATS[format].chipBytes;

/**
 * The smallest format that holds the payload: "Auto" takes EasyFlash1M, then MagicDesk2M, then
 * EasyFlash4M; high-resolution black and white starts at MagicDesk2M. A named format is kept.
 */
function chooseC64Format(requested, payloadBytes, highResolution) {
    if (requested && requested !== 'Auto') {
        if (!C64_FORMATS[requested]) throw new Error(`Unknown cartridge format: ${requested}.`);
        return requested;
    }
    const order = highResolution ? ['MagicDesk2M', 'EasyFlash4M'] : ['EasyFlash1M', 'MagicDesk2M', 'EasyFlash4M'];
    return order.find(format => framed(Buffer.alloc(payloadBytes)).length <= c64Capacity(format)) || 'EasyFlash4M';
}

/** A C64 CRT: the 64-byte header, then one CHIP packet per bank half (EasyFlash) or per 16 KiB bank (Magic Desk). */
function c64Crt(payload, format, name) {
    const spec = C64_FORMATS[format];
    const rom = filled(payload, c64Capacity(format), format + ' cartridge');
    const header = Buffer.alloc(64);
    header.write('C64 CARTRIDGE   ', 0, 'latin1');
    header.writeUInt32BE(64, 0x10);
    header.writeUInt16BE(0x0100, 0x14);
    // Hardware type 32 is EasyFlash (EXROM high, GAME low); 19 is Magic Desk, here in 16 KiB mode.
    header.writeUInt16BE(spec.easyFlash ? 32 : 19, 0x16);
    header[0x18] = spec.easyFlash ? 1 : 0;
    header[0x19] = 0;
    header.write(name.toUpperCase().slice(0, 32), 0x20, 'latin1');
    const parts = [header];
    for (let chip = 0; chip < spec.chips; chip++) {
        const packet = Buffer.alloc(16);
        packet.write('CHIP', 0, 'latin1');
        packet.writeUInt32BE(16 + spec.chipBytes, 4);
        packet.writeUInt16BE(2, 8);
        packet.writeUInt16BE(spec.easyFlash ? chip >> 1 : chip, 10);
        packet.writeUInt16BE(spec.easyFlash && chip & 1 ? 0xa000 : 0x8000, 12);
        packet.writeUInt16BE(spec.chipBytes, 14);
        parts.push(packet, rom.subarray(chip * spec.chipBytes, (chip + 1) * spec.chipBytes));
    }
    return Buffer.concat(parts);
}

/** An Atari CAR: "CART", the type, the checksum of the ROM bytes, then the ROM (1 MiB Atarimax type 42, 2 MiB MegaCart type 64). */
function atariCar(payload, highResolution) {
    const oneMegabyte = 1048576;
    const size = !highResolution && framed(payload).length <= oneMegabyte ? oneMegabyte : 2 * oneMegabyte;
    const rom = filled(payload, size, 'Atari cartridge');
    const header = Buffer.alloc(16);
    header.write('CART', 0, 'latin1');
    header.writeUInt32BE(size === oneMegabyte ? 42 : 64, 4);
    let checksum = 0;
    for (const byte of rom) checksum = (checksum + byte) >>> 0;
    header.writeUInt32BE(checksum, 8);
    return Buffer.concat([header, rom]);
}

const d64Sectors = track => track <= 17 ? 21 : track <= 24 ? 19 : track <= 30 ? 18 : 17;

/** A 35-track 1541 D64 (174,848 bytes): BAM and directory on track 18, one PRG file holding the payload. */
function d64(payload, diskName, fileName) {
    const image = Buffer.alloc(174848);
    const start = [];
    for (let track = 1, sectors = 0; track <= 35; sectors += d64Sectors(track), track++) start[track] = sectors;
    const at = (track, sector) => (start[track] + sector) * 256;
    const blocks = [];
    for (let track = 1; track <= 35; track++)
        if (track !== 18) for (let sector = 0; sector < d64Sectors(track); sector++) blocks.push([track, sector]);
    const data = framed(payload);
    const needed = Math.max(1, Math.ceil(data.length / 254));
    if (needed > blocks.length)
        throw new Error(`The first disk needs ${needed} blocks and a 1541 disk holds ${blocks.length}.`);
    for (let index = 0; index < needed; index++) {
        const offset = at(...blocks[index]);
        const chunk = data.subarray(index * 254, (index + 1) * 254);
        if (index + 1 < needed) { image[offset] = blocks[index + 1][0]; image[offset + 1] = blocks[index + 1][1]; }
        else { image[offset] = 0; image[offset + 1] = chunk.length + 1; }
        chunk.copy(image, offset + 2);
    }
    const used = new Set(blocks.slice(0, needed).map(([track, sector]) => track * 32 + sector));
    const bam = at(18, 0);
    image[bam] = 18; image[bam + 1] = 1; image[bam + 2] = 0x41;
    for (let track = 1; track <= 35; track++) {
        let free = 0, bits = 0;
        for (let sector = 0; sector < d64Sectors(track); sector++)
            if (track !== 18 && !used.has(track * 32 + sector)) { free++; bits |= 1 << sector; }
        if (track === 18) { free = d64Sectors(18) - 2; bits = ((1 << d64Sectors(18)) - 1) & ~0b11; }
        const entry = bam + 4 * track;
        image[entry] = free; image[entry + 1] = bits & 0xff; image[entry + 2] = (bits >> 8) & 0xff; image[entry + 3] = bits >> 16;
    }
    const padded = (text, length) => { const field = Buffer.alloc(length, 0xa0); field.write(text.toUpperCase().slice(0, length), 'latin1'); return field; };
    padded(diskName, 16).copy(image, bam + 0x90);
    image.fill(0xa0, bam + 0xa0, bam + 0xab);
    image.write('64', bam + 0xa2, 'latin1'); image.write('2A', bam + 0xa5, 'latin1');
    const directory = at(18, 1);
    image[directory + 1] = 0xff;
    image[directory + 2] = 0x82;
    image[directory + 3] = blocks[0][0]; image[directory + 4] = blocks[0][1];
    padded(fileName, 16).copy(image, directory + 5);
    image.writeUInt16LE(needed, directory + 0x1e);
    return image;
}

/** A plain image of fixed capacity (ROM, disk or cartridge bank file). */
const plain = (payload, capacity, container) => filled(payload, capacity, container);

module.exports = { C64_FORMATS, chooseC64Format, c64Crt, atariCar, d64, plain };

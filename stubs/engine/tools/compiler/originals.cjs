/*
 * Stand-in for the compiler engine's reading of original game files (the real engine ships as
 * compiled bytecode that can't be had). It reads the files a game is made of (an AGI game
 * folder, a MULE+ PSID/RSID score, an Amiga ADF, Another World's data files, Dungeon Master's
 * graphics.dat and dungeon.dat), fingerprints them over their names and bytes, counts AGI
 * resources from the directory files, and packs a set of files into the deflated payload that
 * the stand-in images carry. Missing or unreadable files throw an Error with the message shown
 * to the user.
 */
'use strict';
const fs = require('node:fs');
const path = require('node:path');
const crypto = require('node:crypto');
const zlib = require('node:zlib');

/** Profile ids of the catalog; a folder named after one of them is recognized as that edition. */
const PROFILES = ['bc-64', 'duck-64', 'goldrush-64', 'goose-64', 'kq1-64', 'kq2-64', 'kq3-64', 'kq4-64',
    'lsl-64', 'mh1-64', 'pq1-64', 'sq0-64', 'sq1-64', 'sq2-64', 'mh2-64', 'xmas-64', 'sqx-64'];

const sha256 = bytes => crypto.createHash('sha256').update(bytes).digest('hex');

function readFile(file) {
    try { return fs.readFileSync(file); }
    catch (error) { throw new Error(`Cannot read ${file}: ${error.code || error.message}`); }
}

/** Returns the folder's plain files keyed by lowercased name; throws when it is not a readable folder. */
function listFolder(folder) {
    let entries;
    try { entries = fs.readdirSync(folder, { withFileTypes: true }); }
    catch (error) {
        throw new Error(error.code === 'ENOTDIR' ? `Choose the folder that holds the game's files, not ${folder}.`
            : error.code === 'ENOENT' ? `The folder ${folder} does not exist.`
            : `Cannot read the folder ${folder}: ${error.code || error.message}`);
    }
    const files = new Map();
    for (const entry of entries) if (entry.isFile()) files.set(entry.name.toLowerCase(), entry.name);
    return files;
}

/**
 * SHA-256 over each file's lowercased name and bytes, in name order, each field framed by its
 * length, so a renamed, added, removed or changed file gives another fingerprint.
 */
function fingerprint(inputs) {
    const hash = crypto.createHash('sha256').update('sgc-stand-in-originals-v1\0');
    for (const input of [...inputs].sort((a, b) => a.name.toLowerCase() < b.name.toLowerCase() ? -1 : 1)) {
        const name = Buffer.from(input.name.toLowerCase(), 'utf8');
        const lengths = Buffer.alloc(12);
        lengths.writeUInt32LE(name.length, 0);
        lengths.writeBigUInt64LE(BigInt(input.bytes.length), 4);
        hash.update(lengths.subarray(0, 4)).update(name).update(lengths.subarray(4)).update(input.bytes);
    }
    return hash.digest('hex');
}

const described = inputs => inputs.map(input => ({ path: input.name, bytes: input.bytes.length, sha256: sha256(input.bytes) }));

/** Counts the used 3-byte entries of one AGI directory; each must name an existing VOL file and lie inside it. */
function countEntries(directory, start, end, label, volumes) {
    let used = 0;
    for (let at = start; at + 3 <= end; at += 3) {
        const [high, middle, low] = [directory[at], directory[at + 1], directory[at + 2]];
        if (high === 0xff && middle === 0xff && low === 0xff) continue;
        const volume = high >> 4, offset = ((high & 0x0f) << 16) | (middle << 8) | low;
        const file = volumes.get(volume);
        if (!file) throw new Error(`${label} names volume ${volume}, whose VOL file is missing.`);
        if (offset >= file.bytes.length) throw new Error(`${label} points past the end of ${file.name}.`);
        used += 1;
    }
    return used;
}

/**
 * Reads an AGI game folder: version 2 (LOGDIR, PICDIR, VIEWDIR, SNDDIR, VOL.n) or version 3 (one
 * combined xxDIR file and xxVOL.n), with OBJECT and WORDS.TOK; names in any case.
 */
function readAgi(folder) {
    const files = listFolder(folder);
    const take = lower => ({ name: files.get(lower), bytes: readFile(path.join(folder, files.get(lower))) });
    const separate = ['logdir', 'picdir', 'viewdir', 'snddir'];
    const combined = [...files.keys()].find(name => /^[a-z0-9]+dir$/.test(name) && !separate.includes(name));
    const present = separate.filter(name => files.has(name));
    let version, directories, prefix;
    if (present.length === 0 && combined) {
        version = 3; prefix = combined.slice(0, -3); directories = [take(combined)];
    } else if (present.length > 0) {
        const missing = separate.filter(name => !files.has(name));
        if (missing.length) throw new Error(`The AGI game in ${folder} is incomplete: ${missing.map(n => n.toUpperCase()).join(', ')} missing.`);
        version = 2; prefix = ''; directories = separate.map(take);
    } else {
        throw new Error(`No AGI game in ${folder}: LOGDIR, PICDIR, VIEWDIR and SNDDIR, or a combined DIR file, are missing.`);
    }
    for (const required of ['object', 'words.tok'])
        if (!files.has(required)) throw new Error(`The AGI game in ${folder} is incomplete: ${required.toUpperCase()} is missing.`);
    const volumes = new Map();
    for (const lower of files.keys()) {
        const match = new RegExp(`^${prefix}vol\\.(\\d+)$`).exec(lower);
        if (match) volumes.set(Number(match[1]), take(lower));
    }
    if (volumes.size === 0) throw new Error(`The AGI game in ${folder} has no ${prefix.toUpperCase()}VOL files.`);
    const kinds = ['logics', 'pictures', 'views', 'sounds'];
    const resources = {};
    if (version === 2) {
        directories.forEach((directory, index) => {
            resources[kinds[index]] = countEntries(directory.bytes, 0, directory.bytes.length, directory.name, volumes);
        });
    } else {
        const directory = directories[0].bytes;
        if (directory.length < 8) throw new Error(`${directories[0].name} is too short to be an AGI directory.`);
        const offsets = [0, 2, 4, 6].map(at => directory.readUInt16LE(at)).concat(directory.length);
        kinds.forEach((kind, index) => {
            if (offsets[index] < 8 || offsets[index] > offsets[index + 1])
                throw new Error(`${directories[0].name} has an unreadable ${kind} directory.`);
            resources[kind] = countEntries(directory, offsets[index], offsets[index + 1], directories[0].name, volumes);
        });
    }
    const inputs = [...directories, take('object'), take('words.tok'),
        ...[...volumes.keys()].sort((a, b) => a - b).map(number => volumes.get(number))];
    return { version, resources, inputs, volumes: volumes.size, firstVolume: volumes.get(Math.min(...volumes.keys())), directories };
}

/** The stand-in's included MULE+ score: a minimal PSID tune whose init sets the volume and whose play returns. */
function includedScore() {
    const header = Buffer.alloc(0x7c);
    header.write('PSID', 0, 'latin1');
    header.writeUInt16BE(2, 4); header.writeUInt16BE(0x7c, 6);
    header.writeUInt16BE(0, 8); header.writeUInt16BE(0x1000, 10); header.writeUInt16BE(0x1006, 12);
    header.writeUInt16BE(1, 14); header.writeUInt16BE(1, 16);
    header.write('MULE+ included score', 0x16, 'latin1');
    header.write('VALROVO', 0x36, 'latin1');
    // Load address $1000, then LDA #$0F / STA $D418 / RTS and a play routine of one RTS.
    const code = Buffer.from([0x00, 0x10, 0xa9, 0x0f, 0x8d, 0x18, 0xd4, 0x60, 0x60]);
    return { name: 'included-score.sid', bytes: Buffer.concat([header, code]) };
}

/** Reads a PSID or RSID file; its header names the tune. */
function readScore(file) {
    const bytes = readFile(file);
    const magic = bytes.subarray(0, 4).toString('latin1');
    if (bytes.length < 0x78 || (magic !== 'PSID' && magic !== 'RSID') || bytes.readUInt16BE(6) > bytes.length)
        throw new Error(`${file} is not a PSID or RSID tune.`);
    return { name: path.basename(file), bytes };
}

const psidText = (bytes, at) => bytes.subarray(at, at + 32).toString('latin1').replace(/\0.*$/s, '').trim();

/** Reads an Amiga DD ADF: 901,120 bytes starting with the DOS boot block. */
function readAdf(file) {
    const bytes = readFile(file);
    if (bytes.length !== 901120 || bytes.subarray(0, 3).toString('latin1') !== 'DOS')
        throw new Error(`${file} is not an Amiga ADF disk image.`);
    // The root block sits in the middle of the disk (block 880); its name field is a BCPL string.
    const root = 880 * 512;
    const volume = bytes.subarray(root + 433, root + 433 + Math.min(bytes[root + 432], 30)).toString('latin1');
    return { input: { name: path.basename(file), bytes }, volume, fileSystem: bytes[3] & 1 ? 'FFS' : 'OFS' };
}

/** Reads the named files of a folder in any case; a missing one fails with its name. */
function readNamed(folder, names, what) {
    const files = listFolder(folder);
    const missing = names.filter(name => !files.has(name));
    if (missing.length) throw new Error(`${what} files missing in ${folder}: ${missing.join(', ')}.`);
    return names.map(name => ({ name: files.get(name), bytes: readFile(path.join(folder, files.get(name))) }));
}

/** Another World's data: MEMLIST.BIN and its BANKnn files. */
function readAnotherWorld(folder) {
    const files = listFolder(folder);
    const banks = [...files.keys()].filter(name => /^bank[0-9a-f]{2}$/.test(name)).sort();
    if (!files.has('memlist.bin') || banks.length === 0)
        throw new Error(`Another World files missing in ${folder}: MEMLIST.BIN and its BANK files are needed.`);
    return readNamed(folder, ['memlist.bin', ...banks], 'Another World');
}

/**
 * Packs files and a build manifest into one deflated payload: "SGCPACK1", a count, then per
 * file a name length, name, byte length and the bytes.
 */
function pack(inputs, manifest) {
    const entries = [...inputs, { name: 'BUILD.JSON', bytes: Buffer.from(JSON.stringify(manifest), 'utf8') }];
    const parts = [Buffer.from('SGCPACK1', 'latin1'), Buffer.alloc(4)];
    parts[1].writeUInt32LE(entries.length);
    for (const entry of entries) {
        const name = Buffer.from(entry.name, 'utf8');
        const head = Buffer.alloc(6);
        head.writeUInt16LE(name.length, 0); head.writeUInt32LE(entry.bytes.length, 2);
        parts.push(head.subarray(0, 2), name, head.subarray(2), entry.bytes);
    }
    return zlib.deflateRawSync(Buffer.concat(parts), { level: 9 });
}

module.exports = {
    PROFILES, sha256, fingerprint, described, readAgi, includedScore, readScore, psidText, readAdf,
    readNamed, readAnotherWorld, pack
};

#!/usr/bin/env node
// A small stand-in for a MongoDB server for local runs and tests; not MongoDB.
//
// It speaks enough of the MongoDB wire protocol (the OP_QUERY handshake and OP_MSG) on loopback
// to serve what the official .NET MongoDB.Driver sends for this project: the handshake, find,
// getMore/killCursors, update, delete, aggregate, listCollections and drop. The npm package bson
// does the BSON work and mingo evaluates filters, projections, updates and pipelines. Data lives
// in memory and is written under --dbpath after every change (one file of concatenated BSON
// documents per database.collection), so it survives a restart. Log lines go to stdout in
// mongod's JSON log format.
//
// Usage: node mongod.js --port 27017 --bind_ip 127.0.0.1 --dbpath DIR
'use strict';

const fs = require('fs');
const net = require('net');
const os = require('os');
const path = require('path');
const { BSON, Binary, BSONRegExp, Long } = require('bson');
const mingo = require('mingo');

const MAX_WIRE_VERSION = 21;
const MAX_BSON_OBJECT_SIZE = 16 * 1024 * 1024;
const MAX_MESSAGE_SIZE = 48000000;
const MAX_WRITE_BATCH_SIZE = 100000;
const BATCH_BYTES = 8 * 1024 * 1024;
const INT32_MAX = 2147483647;
const INT32_MIN = -2147483648;

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;

// ---------------------------------------------------------------------------------------------
// Logging in mongod's JSON format: {"t":{"$date":...},"s":"I","c":"NETWORK","id":N,"ctx":...}
// ---------------------------------------------------------------------------------------------

function timestamp() {
    return new Date().toISOString().replace('Z', '+00:00');
}

function log(severity, component, id, ctx, msg, attr) {
    const entry = { t: { $date: timestamp() }, s: severity, c: component, id, ctx, msg };
    if (attr !== undefined) entry.attr = attr;
    process.stdout.write(JSON.stringify(entry) + '\n');
}

// ---------------------------------------------------------------------------------------------
// Command line
// ---------------------------------------------------------------------------------------------

function parseArgs(argv) {
    const opts = { port: 27017, bindIp: '127.0.0.1', dbpath: path.join(process.cwd(), 'data', 'db') };
    for (let i = 0; i < argv.length; i += 2) {
        switch (argv[i]) {
            case '--port': opts.port = Number(argv[i + 1]); break;
            case '--bind_ip': opts.bindIp = argv[i + 1]; break;
            case '--dbpath': opts.dbpath = argv[i + 1]; break;
        }
    }
    return opts;
}

// ---------------------------------------------------------------------------------------------
// BSON values and mingo
// ---------------------------------------------------------------------------------------------

// mingo compares objects that are not plain by their toString(), and Binary.toString() without an
// encoding decodes the bytes as UTF-8, so two different Guids (BinData subtype 3 or 4) could
// compare equal. Without an argument it now returns the subtype and the hex of the bytes; with an
// encoding it behaves as before.
const binaryToString = Binary.prototype.toString;
Binary.prototype.toString = function (encoding) {
    if (encoding === undefined) return `BinData(${this.sub_type},${binaryToString.call(this, 'hex')})`;
    return binaryToString.call(this, encoding);
};

const DESERIALIZE_OPTIONS = { promoteLongs: true, promoteValues: true, promoteBuffers: false, bsonRegExp: true };
const SERIALIZE_OPTIONS = { ignoreUndefined: true };

function deserialize(buf) {
    return BSON.deserialize(buf, DESERIALIZE_OPTIONS);
}

function isPlainObject(v) {
    return v !== null && typeof v === 'object' && Object.getPrototypeOf(v) === Object.prototype;
}

// Copies arrays and plain objects, passing every other value through leaf.
function mapDeep(v, leaf) {
    if (Array.isArray(v)) return v.map((x) => mapDeep(x, leaf));
    if (isPlainObject(v)) {
        const out = {};
        for (const k of Object.keys(v)) out[k] = mapDeep(v[k], leaf);
        return out;
    }
    return leaf(v);
}

// Longs are kept as JS numbers so mingo can compare them; integers outside the Int32 range are
// written back as Int64 (bson would otherwise write them as doubles).
function toWire(v) {
    return mapDeep(v, (x) => (Number.isSafeInteger(x) && (x > INT32_MAX || x < INT32_MIN) ? Long.fromNumber(x) : x));
}

function serialize(doc) {
    const bytes = BSON.serialize(toWire(doc), SERIALIZE_OPTIONS);
    return Buffer.from(bytes.buffer, bytes.byteOffset, bytes.byteLength);
}

function sameDocument(a, b) {
    return serialize(a).equals(serialize(b));
}

// Filters, updates and pipelines: BSON regular expressions become JS RegExps with the flags
// both understand (the driver's StartsWith sends option s).
function toQuery(v) {
    return mapDeep(v, (x) => {
        if (!(x instanceof BSONRegExp)) return x;
        const flags = [...new Set(x.options.split('').filter((f) => 'ims'.includes(f)))].join('');
        return new RegExp(x.pattern, flags);
    });
}

function cloneValue(v) {
    return mapDeep(v, (x) => (x instanceof Date ? new Date(x.getTime()) : x));
}

// A key identifying an _id value, for the unique _id index (the project's ids are strings).
function idKey(id) {
    if (typeof id === 'string') return 's:' + id;
    return 'j:' + BSON.serialize({ v: toWire(id) }).toString('hex');
}

const QUERY_OPTIONS = { useStrictMode: true };
const AGGREGATE_OPTIONS = { processingMode: mingo.ProcessingMode.CLONE_INPUT };

function matcher(filter) {
    const f = toQuery(filter || {});
    if (Object.keys(f).length === 0) return () => true;
    const q = new mingo.Query(f, QUERY_OPTIONS);
    return (doc) => q.test(doc);
}

// ---------------------------------------------------------------------------------------------
// Errors
// ---------------------------------------------------------------------------------------------

class CommandError extends Error {
    constructor(code, codeName, message) {
        super(message);
        this.code = code;
        this.codeName = codeName;
    }
}

const errors = {
    namespaceNotFound: (m) => new CommandError(26, 'NamespaceNotFound', m || 'ns not found'),
    cursorNotFound: (m) => new CommandError(43, 'CursorNotFound', m),
    commandNotFound: (m) => new CommandError(59, 'CommandNotFound', m)
};

// ---------------------------------------------------------------------------------------------
// Storage: collections in memory, one file per database.collection under --dbpath
// ---------------------------------------------------------------------------------------------

class Collection {
    constructor(db, name) {
        this.db = db;
        this.name = name;
        this.docs = [];
        this.ids = new Map();
    }

    add(doc) {
        this.docs.push(doc);
        this.ids.set(idKey(doc._id), doc);
    }

    replaceAt(index, doc) {
        const old = this.docs[index];
        this.ids.delete(idKey(old._id));
        this.docs[index] = doc;
        this.ids.set(idKey(doc._id), doc);
    }

    removeMany(toRemove) {
        if (toRemove.size === 0) return;
        this.docs = this.docs.filter((d) => !toRemove.has(d));
        for (const d of toRemove) this.ids.delete(idKey(d._id));
    }

    // Documents matching a filter, in natural order; {_id: string} is looked up directly.
    select(filter) {
        const keys = filter ? Object.keys(filter) : [];
        if (keys.length === 1 && keys[0] === '_id' && typeof filter._id === 'string') {
            const doc = this.ids.get(idKey(filter._id));
            return doc ? [doc] : [];
        }
        return this.docs.filter(matcher(filter));
    }
}

class Storage {
    constructor(dbpath) {
        this.dbpath = dbpath;
        this.dbs = new Map();
        this.dirty = new Set();
    }

    static encode(name) {
        return Array.from(Buffer.from(name, 'utf8'))
            .map((b) => (/[A-Za-z0-9_-]/.test(String.fromCharCode(b)) ? String.fromCharCode(b) : '%' + b.toString(16).toUpperCase().padStart(2, '0')))
            .join('');
    }

    fileOf(db, coll) {
        return path.join(this.dbpath, `${Storage.encode(db)}.${Storage.encode(coll)}.bson`);
    }

    load() {
        let count = 0;
        for (const file of fs.readdirSync(this.dbpath)) {
            const m = /^([^.]+)\.([^.]+)\.bson$/.exec(file);
            if (!m) continue;
            const db = decodeURIComponent(m[1]);
            const name = decodeURIComponent(m[2]);
            const coll = this.collection(db, name, true);
            const buf = fs.readFileSync(path.join(this.dbpath, file));
            let pos = 0;
            while (pos + 4 <= buf.length) {
                const size = buf.readInt32LE(pos);
                if (size < 5 || pos + size > buf.length) {
                    log('W', 'STORAGE', 22001, 'initandlisten', 'Ignoring a truncated document at the end of a data file', { file, offset: pos });
                    break;
                }
                coll.add(deserialize(buf.subarray(pos, pos + size)));
                pos += size;
            }
            count++;
        }
        this.dirty.clear();
        return count;
    }

    database(db, create) {
        let d = this.dbs.get(db);
        if (!d && create) {
            d = new Map();
            this.dbs.set(db, d);
        }
        return d;
    }

    collection(db, name, create) {
        const d = this.database(db, create);
        if (!d) return undefined;
        let c = d.get(name);
        if (!c && create) {
            c = new Collection(db, name);
            d.set(name, c);
            this.markDirty(c);
        }
        return c;
    }

    markDirty(coll) {
        this.dirty.add(coll);
    }

    dropCollection(db, name) {
        const d = this.database(db, false);
        const c = d && d.get(name);
        if (!c) return false;
        d.delete(name);
        if (d.size === 0) this.dbs.delete(db);
        this.dirty.delete(c);
        this.removeFile(db, name);
        return true;
    }

    removeFile(db, name) {
        try {
            fs.unlinkSync(this.fileOf(db, name));
        } catch (err) {
            if (err.code !== 'ENOENT') throw err;
        }
    }

    // Writes every changed collection: a temporary file renamed over the old one.
    flush() {
        for (const coll of this.dirty) {
            const file = this.fileOf(coll.db, coll.name);
            const tmp = file + '.tmp';
            const parts = coll.docs.map(serialize);
            const fd = fs.openSync(tmp, 'w');
            try {
                for (const p of parts) fs.writeSync(fd, p);
                fs.fsyncSync(fd);
            } finally {
                fs.closeSync(fd);
            }
            fs.renameSync(tmp, file);
        }
        this.dirty.clear();
    }
}

// ---------------------------------------------------------------------------------------------
// Cursors
// ---------------------------------------------------------------------------------------------

const cursors = new Map();
let nextCursorId = 1;

function takeBatch(docs, start, batchSize) {
    const out = [];
    let bytes = 0;
    let i = start;
    while (i < docs.length) {
        if (batchSize > 0 && out.length >= batchSize) break;
        const size = BSON.calculateObjectSize(toWire(docs[i]), SERIALIZE_OPTIONS);
        if (out.length > 0 && bytes + size > BATCH_BYTES) break;
        out.push(docs[i]);
        bytes += size;
        i++;
    }
    return { batch: out, next: i };
}

// Builds a cursor reply; what does not fit in the first batch waits for getMore.
function cursorReply(ns, docs) {
    const { batch, next } = takeBatch(docs, 0, -1);
    let id = 0;
    if (next < docs.length) {
        id = nextCursorId++;
        cursors.set(id, { ns, docs, pos: next });
    }
    return { cursor: { firstBatch: batch, id: Long.fromNumber(id), ns }, ok: 1 };
}

// ---------------------------------------------------------------------------------------------
// Updates
// ---------------------------------------------------------------------------------------------

function isOperatorUpdate(u) {
    const keys = Object.keys(u);
    return keys.length > 0 && keys[0].startsWith('$');
}

function withIdFirst(doc, id) {
    const out = { _id: id };
    for (const k of Object.keys(doc)) if (k !== '_id') out[k] = doc[k];
    return out;
}

// Applies one update statement (q, u, upsert, multi) to a collection.
function runUpdate(storage, db, name, stmt) {
    const filter = stmt.q || {};
    const u = toQuery(stmt.u);
    const replacement = !isOperatorUpdate(u);

    const coll = storage.collection(db, name, false);
    const matched = coll ? coll.select(filter) : [];
    let nModified = 0;

    if (matched.length > 0) {
        for (const doc of matched) {
            const index = coll.docs.indexOf(doc);
            if (replacement) {
                const next = withIdFirst(cloneValue(u), doc._id);
                if (!sameDocument(next, doc)) nModified++;
                coll.replaceAt(index, next);
            } else {
                const next = cloneValue(doc);
                if (mingo.update(next, u, undefined, undefined, { cloneMode: 'deep' }).length > 0) {
                    nModified++;
                    coll.replaceAt(index, next);
                }
            }
        }
        if (nModified > 0) storage.markDirty(coll);
        return { n: matched.length, nModified };
    }

    if (!stmt.upsert) return { n: 0, nModified: 0 };

    // Upsert (replacements only): the replacement carries the filter's _id.
    const doc = withIdFirst(cloneValue(u), u._id);
    const target = storage.collection(db, name, true);
    target.add(doc);
    storage.markDirty(target);
    return { n: 1, nModified: 0, upsertedId: doc._id };
}

function applyProjection(docs, projection) {
    if (!projection || Object.keys(projection).length === 0) return docs;
    return mingo.find(docs, {}, toQuery(projection), QUERY_OPTIONS).all();
}

// ---------------------------------------------------------------------------------------------
// Commands
// ---------------------------------------------------------------------------------------------

class Server {
    constructor(opts) {
        this.opts = opts;
        this.storage = new Storage(opts.dbpath);
        this.connections = new Map();
        this.nextConnectionId = 1;
        this.nextRequestId = 1;
        this.server = net.createServer((socket) => this.onConnection(socket));
        this.stopping = false;
        this.commands = this.buildCommands();
    }

    helloReply(conn, body) {
        const reply = {
            helloOk: true,
            ismaster: true,
            isWritablePrimary: true,
            maxBsonObjectSize: MAX_BSON_OBJECT_SIZE,
            maxMessageSizeBytes: MAX_MESSAGE_SIZE,
            maxWriteBatchSize: MAX_WRITE_BATCH_SIZE,
            localTime: new Date(),
            logicalSessionTimeoutMinutes: 30,
            connectionId: conn.id,
            minWireVersion: 0,
            maxWireVersion: MAX_WIRE_VERSION,
            readOnly: false,
            ok: 1
        };
        if (body.client) {
            log('I', 'NETWORK', 51800, conn.ctx, 'client metadata', { remote: conn.remote, client: conn.ctx, doc: body.client });
        }
        return reply;
    }

    run(conn, body) {
        const cmd = Object.keys(body)[0];
        const db = body.$db || 'admin';
        const handler = this.commands[cmd];
        if (!handler) {
            log('W', 'COMMAND', 20419, conn.ctx, 'Received an unknown command', { command: cmd, db });
            throw errors.commandNotFound(`no such command: '${cmd}'`);
        }
        try {
            return handler(conn, body, db);
        } finally {
            this.storage.flush();
        }
    }

    buildCommands() {
        const s = this.storage;
        return {
            hello: (conn, body) => this.helloReply(conn, body),
            isMaster: (conn, body) => this.helloReply(conn, body),
            endSessions: () => ({ ok: 1 }),

            find: (conn, body, db) => {
                const name = body.find;
                const coll = s.collection(db, name, false);
                let docs = coll ? coll.select(body.filter) : [];
                if (body.limit) docs = docs.slice(0, body.limit);
                return cursorReply(`${db}.${name}`, applyProjection(docs, body.projection));
            },

            getMore: (conn, body, db) => {
                const id = Number(body.getMore);
                const c = cursors.get(id);
                if (!c) throw errors.cursorNotFound(`cursor id ${id} not found`);
                const { batch, next } = takeBatch(c.docs, c.pos, typeof body.batchSize === 'number' ? body.batchSize : -1);
                c.pos = next;
                let replyId = id;
                if (next >= c.docs.length) {
                    cursors.delete(id);
                    replyId = 0;
                }
                return { cursor: { nextBatch: batch, id: Long.fromNumber(replyId), ns: c.ns }, ok: 1 };
            },

            killCursors: (conn, body) => {
                const killed = [];
                const notFound = [];
                for (const raw of body.cursors || []) {
                    const id = Number(raw);
                    (cursors.delete(id) ? killed : notFound).push(Long.fromNumber(id));
                }
                return { cursorsKilled: killed, cursorsNotFound: notFound, cursorsAlive: [], cursorsUnknown: [], ok: 1 };
            },

            update: (conn, body, db) => {
                const name = body.update;
                const upserted = [];
                let n = 0;
                let nModified = 0;
                body.updates.forEach((stmt, index) => {
                    const r = runUpdate(s, db, name, stmt);
                    n += r.n;
                    nModified += r.nModified;
                    if (r.upsertedId !== undefined) upserted.push({ index, _id: r.upsertedId });
                });
                const reply = { n, nModified, ok: 1 };
                if (upserted.length) reply.upserted = upserted;
                return reply;
            },

            delete: (conn, body, db) => {
                const name = body.delete;
                const coll = s.collection(db, name, false);
                let n = 0;
                for (const stmt of body.deletes || []) {
                    if (!coll) break;
                    const victims = coll.select(stmt.q);
                    coll.removeMany(new Set(victims));
                    n += victims.length;
                    if (victims.length) s.markDirty(coll);
                }
                return { n, ok: 1 };
            },

            aggregate: (conn, body, db) => {
                const name = body.aggregate;
                const coll = s.collection(db, name, false);
                const pipeline = toQuery(body.pipeline);
                return cursorReply(`${db}.${name}`, new mingo.Aggregator(pipeline, AGGREGATE_OPTIONS).run(coll ? coll.docs : []));
            },

            drop: (conn, body, db) => {
                const name = body.drop;
                if (!s.dropCollection(db, name)) throw errors.namespaceNotFound();
                return { nIndexesWas: 1, ns: `${db}.${name}`, ok: 1 };
            },

            listCollections: (conn, body, db) => {
                const d = s.database(db, false);
                const names = d ? Array.from(d.keys()).sort() : [];
                return cursorReply(`${db}.$cmd.listCollections`, names.map((name) => ({ name, type: 'collection' })));
            }
        };
    }

    // -----------------------------------------------------------------------------------------
    // Wire protocol
    // -----------------------------------------------------------------------------------------

    reply(conn, responseTo, opCode, payload) {
        const header = Buffer.alloc(16);
        header.writeInt32LE(16 + payload.length, 0);
        header.writeInt32LE(this.nextRequestId++ & 0x7fffffff, 4);
        header.writeInt32LE(responseTo, 8);
        header.writeInt32LE(opCode, 12);
        conn.socket.write(Buffer.concat([header, payload]));
    }

    execute(conn, body) {
        try {
            return this.run(conn, body);
        } catch (err) {
            if (err instanceof CommandError) {
                return { ok: 0, errmsg: err.message, code: err.code, codeName: err.codeName };
            }
            log('E', 'COMMAND', 21966, conn.ctx, 'Command failed', { command: Object.keys(body)[0], error: String(err && err.stack || err) });
            return { ok: 0, errmsg: String(err && err.message || err), code: 1, codeName: 'InternalError' };
        }
    }

    handleOpMsg(conn, requestId, msg) {
        let pos = 20;
        let body = null;
        const sequences = [];
        while (pos < msg.length) {
            const kind = msg[pos++];
            if (kind === 0) {
                const size = msg.readInt32LE(pos);
                body = deserialize(msg.subarray(pos, pos + size));
                pos += size;
            } else if (kind === 1) {
                const size = msg.readInt32LE(pos);
                const sectionEnd = pos + size;
                let p = pos + 4;
                const zero = msg.indexOf(0, p);
                const identifier = msg.toString('utf8', p, zero);
                p = zero + 1;
                const docs = [];
                while (p < sectionEnd) {
                    const docSize = msg.readInt32LE(p);
                    docs.push(deserialize(msg.subarray(p, p + docSize)));
                    p += docSize;
                }
                sequences.push([identifier, docs]);
                pos = sectionEnd;
            } else {
                throw new Error(`unsupported OP_MSG section kind ${kind}`);
            }
        }
        if (!body) throw new Error('OP_MSG without a body section');
        for (const [identifier, docs] of sequences) body[identifier] = (body[identifier] || []).concat(docs);
        const response = this.execute(conn, body);
        // flagBits 0, then one body section (kind 0).
        const payload = Buffer.concat([Buffer.alloc(5), serialize(response)]);
        this.reply(conn, requestId, OP_MSG, payload);
    }

    // Only the handshake comes this way, as a command on admin.$cmd (run's default database).
    handleOpQuery(conn, requestId, msg) {
        const pos = msg.indexOf(0, 20) + 1 + 8; // fullCollectionName, numberToSkip, numberToReturn
        const size = msg.readInt32LE(pos);
        const response = this.execute(conn, deserialize(msg.subarray(pos, pos + size)));
        // responseFlags 0, cursorID 0, startingFrom 0, numberReturned 1, then the document.
        const prefix = Buffer.alloc(20);
        prefix.writeInt32LE(1, 16);
        this.reply(conn, requestId, OP_REPLY, Buffer.concat([prefix, serialize(response)]));
    }

    onData(conn, chunk) {
        conn.buffer = conn.buffer.length ? Buffer.concat([conn.buffer, chunk]) : chunk;
        while (conn.buffer.length >= 16) {
            const length = conn.buffer.readInt32LE(0);
            if (length < 16 || length > MAX_MESSAGE_SIZE) {
                log('W', 'NETWORK', 4615610, conn.ctx, 'Invalid message size; closing the connection', { remote: conn.remote, length });
                conn.socket.destroy();
                return;
            }
            if (conn.buffer.length < length) return;
            const msg = conn.buffer.subarray(0, length);
            conn.buffer = conn.buffer.subarray(length);
            const requestId = msg.readInt32LE(4);
            const opCode = msg.readInt32LE(12);
            try {
                if (opCode === OP_MSG) this.handleOpMsg(conn, requestId, msg);
                else if (opCode === OP_QUERY) this.handleOpQuery(conn, requestId, msg);
                else {
                    log('W', 'NETWORK', 4615611, conn.ctx, 'Unsupported opcode; closing the connection', { remote: conn.remote, opCode });
                    conn.socket.destroy();
                    return;
                }
            } catch (err) {
                log('E', 'NETWORK', 4615612, conn.ctx, 'Error handling a message; closing the connection', { remote: conn.remote, error: String(err && err.stack || err) });
                conn.socket.destroy();
                return;
            }
        }
    }

    onConnection(socket) {
        if (this.stopping) {
            socket.destroy();
            return;
        }
        const id = this.nextConnectionId++;
        const conn = { id, ctx: `conn${id}`, socket, buffer: Buffer.alloc(0), remote: `${socket.remoteAddress}:${socket.remotePort}` };
        this.connections.set(id, conn);
        socket.setNoDelay(true);
        log('I', 'NETWORK', 22943, 'listener', 'Connection accepted', { remote: conn.remote, connectionId: id, connectionCount: this.connections.size });
        socket.on('data', (chunk) => this.onData(conn, chunk));
        socket.on('error', (err) => {
            if (err.code !== 'ECONNRESET' && err.code !== 'EPIPE') {
                log('W', 'NETWORK', 22988, conn.ctx, 'Error receiving request from client', { remote: conn.remote, error: err.message });
            }
        });
        socket.on('close', () => {
            this.connections.delete(id);
            log('I', 'NETWORK', 22944, conn.ctx, 'Connection ended', { remote: conn.remote, connectionId: id, connectionCount: this.connections.size });
        });
    }

    async start() {
        const o = this.opts;
        log('I', 'CONTROL', 4615611, 'initandlisten', 'MongoDB starting', { pid: process.pid, port: o.port, dbPath: o.dbpath, architecture: '64-bit', host: os.hostname() });

        try {
            const files = this.storage.load();
            log('I', 'STORAGE', 22315, 'initandlisten', 'Opening the data files', { dbPath: o.dbpath, collections: files });
        } catch (err) {
            log('E', 'STORAGE', 22316, 'initandlisten', 'Failed to read the data files', { dbPath: o.dbpath, error: String(err && err.message || err) });
            return 100;
        }

        const server = this.server;
        try {
            await new Promise((resolve, reject) => {
                server.once('error', reject);
                server.listen(o.port, o.bindIp, () => {
                    server.removeListener('error', reject);
                    resolve();
                });
            });
        } catch (err) {
            log('E', 'NETWORK', 23024, 'initandlisten', 'Failed to set up listener', { error: { code: 9001, codeName: 'SocketException', errmsg: err.message } });
            return 48;
        }
        server.on('error', (err) => log('E', 'NETWORK', 23024, 'listener', 'Listener error', { error: err.message }));
        log('I', 'NETWORK', 23015, 'listener', 'Listening on', { address: o.bindIp });
        log('I', 'NETWORK', 23016, 'listener', 'Waiting for connections', { port: o.port, ssl: 'off' });
        return 0;
    }

    shutdown(signal) {
        if (this.stopping) return;
        this.stopping = true;
        log('I', 'CONTROL', 4784900, 'SignalHandler', 'Shutting down', { signal });
        let code = 0;
        try {
            this.storage.flush();
        } catch (err) {
            code = 1;
            log('E', 'STORAGE', 22317, 'SignalHandler', 'Failed to write the data files', { error: String(err && err.message || err) });
        }
        this.server.close();
        for (const c of this.connections.values()) c.socket.destroy();
        log('I', 'CONTROL', 23138, 'SignalHandler', 'Shutting down', { exitCode: code });
        process.stdout.write('', () => process.exit(code));
    }
}

async function main() {
    process.stdout.on('error', () => { /* the reader went away; nothing left to tell */ });
    const opts = parseArgs(process.argv.slice(2));
    opts.dbpath = path.resolve(opts.dbpath);
    const server = new Server(opts);
    process.on('SIGTERM', () => server.shutdown('SIGTERM'));
    process.on('SIGINT', () => server.shutdown('SIGINT'));
    process.on('uncaughtException', (err) => {
        log('F', 'CONTROL', 4757800, '-', 'Unhandled exception', { error: String(err && err.stack || err) });
        try { server.storage.flush(); } catch (e) { /* already reported */ }
        process.stdout.write('', () => process.exit(1));
    });
    const code = await server.start();
    if (code !== 0) {
        process.stdout.write('', () => process.exit(code));
    }
}

main();

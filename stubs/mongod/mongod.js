#!/usr/bin/env node
// A small stand-in for a MongoDB server for local runs and tests; not MongoDB.
//
// It speaks enough of the MongoDB wire protocol (the OP_QUERY handshake and OP_MSG) on loopback
// to serve what the official .NET MongoDB.Driver sends for this project: the handshake, find,
// getMore/killCursors, insert, update, delete, findAndModify, aggregate, count, distinct,
// listCollections, listDatabases, create, drop, dropDatabase and no-op index commands. The
// npm package bson does the BSON work and mingo evaluates filters, projections, updates and
// pipelines. Data lives in memory and is written under --dbpath after every change (one file of
// concatenated BSON documents per database.collection), so it survives a restart. Log lines go
// to stdout in mongod's JSON log format.
//
// Usage: node mongod.js --port 27017 --bind_ip 127.0.0.1 --dbpath DIR [-v]
'use strict';

const fs = require('fs');
const net = require('net');
const os = require('os');
const path = require('path');
const { BSON, Binary, BSONRegExp, Long, ObjectId } = require('bson');
const mingo = require('mingo');

const VERSION = '7.0.0';
const MAX_WIRE_VERSION = 21;
const MAX_BSON_OBJECT_SIZE = 16 * 1024 * 1024;
const MAX_MESSAGE_SIZE = 48000000;
const MAX_WRITE_BATCH_SIZE = 100000;
const BATCH_BYTES = 8 * 1024 * 1024;
const INT32_MAX = 2147483647;
const INT32_MIN = -2147483648;

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_COMPRESSED = 2012;
const OP_MSG = 2013;

// ---------------------------------------------------------------------------------------------
// Logging in mongod's JSON format: {"t":{"$date":...},"s":"I","c":"NETWORK","id":N,"ctx":...}
// ---------------------------------------------------------------------------------------------

let verbosity = 0;

function timestamp() {
    return new Date().toISOString().replace('Z', '+00:00');
}

function log(severity, component, id, ctx, msg, attr) {
    if (severity.startsWith('D') && Number(severity.slice(1) || 1) > verbosity) return;
    const entry = { t: { $date: timestamp() }, s: severity, c: component, id, ctx, msg };
    if (attr !== undefined) entry.attr = attr;
    let line;
    try {
        line = JSON.stringify(entry, jsonReplacer);
    } catch (err) {
        line = JSON.stringify({ t: entry.t, s: severity, c: component, id, ctx, msg });
    }
    process.stdout.write(line + '\n');
}

// BSON values reach the replacer already turned into JSON by their toJSON (Binary as base64,
// ObjectId as hex, Long as a number); only bigint needs help.
function jsonReplacer(key, value) {
    return typeof value === 'bigint' ? value.toString() : value;
}

// ---------------------------------------------------------------------------------------------
// Command line
// ---------------------------------------------------------------------------------------------

function parseArgs(argv) {
    const opts = { port: 27017, bindIp: '127.0.0.1', dbpath: path.join(process.cwd(), 'data', 'db'), unknown: [] };
    for (let i = 0; i < argv.length; i++) {
        let arg = argv[i];
        let value;
        const eq = arg.indexOf('=');
        if (arg.startsWith('--') && eq > 0) {
            value = arg.slice(eq + 1);
            arg = arg.slice(0, eq);
        }
        const next = () => (value !== undefined ? value : argv[++i]);
        switch (arg) {
            case '--port': opts.port = Number(next()); break;
            case '--bind_ip': opts.bindIp = String(next()); break;
            case '--bind_ip_all': opts.bindIp = '0.0.0.0'; break;
            case '--dbpath': opts.dbpath = String(next()); break;
            case '--quiet': break;
            case '--version': opts.version = true; break;
            case '--verbose': verbosity = Math.max(verbosity, 1); break;
            default:
                if (/^-v+$/.test(arg)) verbosity = Math.max(verbosity, arg.length - 1);
                else opts.unknown.push(argv[i]);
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

// Longs are kept as JS numbers so mingo can compare them; integers outside the Int32 range are
// written back as Int64 (bson would otherwise write them as doubles).
function toWire(v) {
    if (typeof v === 'number') {
        if (Number.isSafeInteger(v) && (v > INT32_MAX || v < INT32_MIN)) return Long.fromNumber(v);
        return v;
    }
    if (Array.isArray(v)) return v.map(toWire);
    if (isPlainObject(v)) {
        const out = {};
        for (const k of Object.keys(v)) out[k] = toWire(v[k]);
        return out;
    }
    return v;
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
    if (v instanceof BSONRegExp) {
        const flags = [...new Set(v.options.split('').filter((f) => 'ims'.includes(f)))].join('');
        return new RegExp(v.pattern, flags);
    }
    if (Array.isArray(v)) return v.map(toQuery);
    if (isPlainObject(v)) {
        const out = {};
        for (const k of Object.keys(v)) out[k] = toQuery(v[k]);
        return out;
    }
    return v;
}

function cloneValue(v) {
    if (Array.isArray(v)) return v.map(cloneValue);
    if (isPlainObject(v)) {
        const out = {};
        for (const k of Object.keys(v)) out[k] = cloneValue(v[k]);
        return out;
    }
    if (v instanceof Date) return new Date(v.getTime());
    return v;
}

// A key identifying an _id value, for the unique _id index.
function idKey(id) {
    if (id === undefined) return 'u:';
    if (id === null) return 'z:';
    if (typeof id === 'string') return 's:' + id;
    if (typeof id === 'number') return 'n:' + id;
    if (typeof id === 'boolean') return 'b:' + id;
    if (id instanceof ObjectId) return 'o:' + id.toHexString();
    if (id instanceof Binary) return 'x:' + id.sub_type + ':' + id.toString('hex');
    if (id instanceof Date) return 'd:' + id.getTime();
    return 'j:' + BSON.serialize({ v: toWire(id) }).toString('hex');
}

function isSimpleIdValue(v) {
    return typeof v === 'string' || typeof v === 'number' || v instanceof ObjectId || v instanceof Binary;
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
    badValue: (m) => new CommandError(2, 'BadValue', m),
    failedToParse: (m) => new CommandError(9, 'FailedToParse', m),
    namespaceNotFound: (m) => new CommandError(26, 'NamespaceNotFound', m || 'ns not found'),
    cursorNotFound: (m) => new CommandError(43, 'CursorNotFound', m),
    namespaceExists: (m) => new CommandError(48, 'NamespaceExists', m),
    commandNotFound: (m) => new CommandError(59, 'CommandNotFound', m),
    immutableField: (m) => new CommandError(66, 'ImmutableField', m),
    invalidNamespace: (m) => new CommandError(73, 'InvalidNamespace', m),
    notImplemented: (m) => new CommandError(238, 'NotImplemented', m),
    duplicateKey: (m) => new CommandError(11000, 'DuplicateKey', m)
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

    get ns() {
        return `${this.db}.${this.name}`;
    }

    add(doc) {
        const key = idKey(doc._id);
        if (this.ids.has(key)) {
            throw errors.duplicateKey(`E11000 duplicate key error collection: ${this.ns} index: _id_ dup key: { _id: ${JSON.stringify(doc._id, jsonReplacer)} }`);
        }
        this.docs.push(doc);
        this.ids.set(key, doc);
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

    // Documents matching a filter, in natural order; {_id: value} is looked up directly.
    select(filter, limit) {
        const keys = filter ? Object.keys(filter) : [];
        if (keys.length === 1 && keys[0] === '_id' && isSimpleIdValue(filter._id)) {
            const doc = this.ids.get(idKey(filter._id));
            return doc ? [doc] : [];
        }
        const test = matcher(filter);
        const out = [];
        for (const doc of this.docs) {
            if (test(doc)) {
                out.push(doc);
                if (limit && out.length >= limit) break;
            }
        }
        return out;
    }
}

class Storage {
    constructor(dbpath) {
        this.dbpath = dbpath;
        this.dbs = new Map();
        this.dirty = new Set();
        this.dropped = new Set();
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
            validateCollectionName(name);
            c = new Collection(db, name);
            d.set(name, c);
            this.markDirty(c);
        }
        return c;
    }

    markDirty(coll) {
        this.dropped.delete(coll.ns);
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

    dropDatabase(db) {
        const d = this.database(db, false);
        if (!d) return;
        for (const name of Array.from(d.keys())) this.dropCollection(db, name);
        this.dbs.delete(db);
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

function validateCollectionName(name) {
    if (typeof name !== 'string' || name.length === 0 || name.includes('\0') || name.startsWith('.') || name.includes('$')) {
        throw errors.invalidNamespace(`Invalid collection name: ${name}`);
    }
}

function collectionName(body, cmd) {
    const name = body[cmd];
    if (typeof name !== 'string') throw errors.badValue(`collection name has invalid type ${typeof name}`);
    validateCollectionName(name);
    return name;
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
function cursorReply(ns, docs, batchSize, singleBatch) {
    const size = typeof batchSize === 'number' ? batchSize : -1;
    const { batch, next } = size === 0 ? { batch: [], next: 0 } : takeBatch(docs, 0, size);
    let id = 0;
    if (next < docs.length && !singleBatch) {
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

function sameId(a, b) {
    return idKey(a) === idKey(b);
}

// Fields fixed by equality in a filter, used to seed an upserted document.
function equalityFields(filter, out = {}) {
    if (!isPlainObject(filter)) return out;
    for (const key of Object.keys(filter)) {
        const value = filter[key];
        if (key === '$and' && Array.isArray(value)) {
            for (const part of value) equalityFields(part, out);
        } else if (!key.startsWith('$')) {
            if (isPlainObject(value) && Object.keys(value).some((k) => k.startsWith('$'))) {
                if (Object.prototype.hasOwnProperty.call(value, '$eq')) setPath(out, key, cloneValue(value.$eq));
            } else if (!(value instanceof RegExp || value instanceof BSONRegExp)) {
                setPath(out, key, cloneValue(value));
            }
        }
    }
    return out;
}

function setPath(obj, dotted, value) {
    const parts = dotted.split('.');
    let cur = obj;
    for (let i = 0; i < parts.length - 1; i++) {
        if (!isPlainObject(cur[parts[i]])) cur[parts[i]] = {};
        cur = cur[parts[i]];
    }
    cur[parts[parts.length - 1]] = value;
}

function withIdFirst(doc, id) {
    const out = { _id: id };
    for (const k of Object.keys(doc)) if (k !== '_id') out[k] = doc[k];
    return out;
}

function applyOperators(doc, modifier, arrayFilters) {
    const keys = Object.keys(modifier);
    if (keys.length === 0) return [];
    for (const k of keys) {
        if (!k.startsWith('$')) throw errors.failedToParse(`Unknown modifier: ${k}. Expected a valid update modifier or pipeline-style update specified as an array`);
    }
    return mingo.update(doc, modifier, arrayFilters, undefined, { cloneMode: 'deep' });
}

// Applies one update statement (q, u, upsert, multi) to a collection.
function runUpdate(storage, db, name, stmt) {
    const filter = stmt.q || {};
    const u = toQuery(stmt.u);
    const arrayFilters = stmt.arrayFilters ? toQuery(stmt.arrayFilters) : undefined;
    const replacement = !Array.isArray(u) && !isOperatorUpdate(u);
    if (replacement && stmt.multi) throw errors.failedToParse('multi update is not supported for replacement-style update');

    const coll = storage.collection(db, name, false);
    const matched = coll ? coll.select(filter, stmt.multi ? 0 : 1) : [];
    let nModified = 0;

    if (matched.length > 0) {
        for (const doc of matched) {
            const index = coll.docs.indexOf(doc);
            if (replacement) {
                if (u._id !== undefined && !sameId(u._id, doc._id)) {
                    throw errors.immutableField("After applying the update, the (immutable) field '_id' was found to have been altered to _id: " + JSON.stringify(u._id, jsonReplacer));
                }
                const next = withIdFirst(cloneValue(u), doc._id);
                if (!sameDocument(next, doc)) nModified++;
                coll.replaceAt(index, next);
            } else {
                const next = cloneValue(doc);
                if (Array.isArray(u)) {
                    const [result] = new mingo.Aggregator(u, AGGREGATE_OPTIONS).run([next]);
                    if (!result || !sameId(result._id, doc._id)) throw errors.immutableField("After applying the update, the (immutable) field '_id' was found to have been altered");
                    if (!sameDocument(result, doc)) nModified++;
                    coll.replaceAt(index, result);
                } else {
                    const { $setOnInsert, ...modifier } = u;
                    const changed = applyOperators(next, modifier, arrayFilters);
                    if (!sameId(next._id, doc._id)) throw errors.immutableField("Performing an update on the path '_id' would modify the immutable field '_id'");
                    if (changed.length > 0) {
                        nModified++;
                        coll.replaceAt(index, next);
                    }
                }
            }
        }
        if (nModified > 0) storage.markDirty(coll);
        return { n: matched.length, nModified };
    }

    if (!stmt.upsert) return { n: 0, nModified: 0 };

    // Upsert: a new document from the replacement, or from the filter's equalities plus the update.
    let doc;
    if (replacement) {
        doc = cloneValue(u);
        if (doc._id === undefined) {
            const seed = equalityFields(toQuery(filter));
            doc._id = seed._id !== undefined ? seed._id : new ObjectId();
        }
    } else if (Array.isArray(u)) {
        const seed = equalityFields(toQuery(filter));
        [doc] = new mingo.Aggregator(u, AGGREGATE_OPTIONS).run([seed]);
        if (doc._id === undefined) doc._id = new ObjectId();
    } else {
        doc = equalityFields(toQuery(filter));
        const { $setOnInsert, ...modifier } = u;
        applyOperators(doc, modifier, arrayFilters);
        if ($setOnInsert) applyOperators(doc, { $set: $setOnInsert }, arrayFilters);
        if (doc._id === undefined) doc._id = new ObjectId();
    }
    doc = withIdFirst(doc, doc._id);
    const target = storage.collection(db, name, true);
    target.add(doc);
    storage.markDirty(target);
    return { n: 1, nModified: 0, upsertedId: doc._id };
}

function applyProjection(docs, projection) {
    if (!projection || Object.keys(projection).length === 0) return docs;
    return mingo.find(docs, {}, toQuery(projection), QUERY_OPTIONS).all();
}

function sortDocs(docs, sort) {
    if (!sort || Object.keys(sort).length === 0) return docs;
    return mingo.find(docs, {}, {}, QUERY_OPTIONS).sort(sort).all();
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
        this.servers = [];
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
        if (body.client && !conn.clientLogged) {
            conn.clientLogged = true;
            log('I', 'NETWORK', 51800, conn.ctx, 'client metadata', { remote: conn.remote, client: conn.ctx, doc: body.client });
        }
        return reply;
    }

    run(conn, body) {
        const cmd = Object.keys(body)[0];
        if (!cmd) throw errors.failedToParse('empty command');
        const db = body.$db || 'admin';
        if (verbosity >= 1) {
            const { lsid, $db, $clusterTime, ...commandArgs } = body;
            log('D1', 'COMMAND', 21965, conn.ctx, 'About to run the command', { db, commandArgs });
        }
        const handler = this.commands[cmd] || this.commands[cmd.toLowerCase()];
        if (!handler) {
            log('W', 'COMMAND', 20419, conn.ctx, 'Received an unknown command', { command: cmd, db });
            throw errors.commandNotFound(`no such command: '${cmd}'`);
        }
        try {
            return handler.call(this, conn, body, db, cmd);
        } finally {
            this.storage.flush();
        }
    }

    buildCommands() {
        const s = this.storage;
        const commands = {
            hello: (conn, body) => this.helloReply(conn, body),
            ismaster: (conn, body) => this.helloReply(conn, body),
            isMaster: (conn, body) => this.helloReply(conn, body),
            ping: () => ({ ok: 1 }),
            buildinfo: () => ({
                version: VERSION,
                gitVersion: 'stand-in',
                versionArray: VERSION.split('.').map(Number).concat([0]).slice(0, 4),
                bits: 64,
                debug: false,
                maxBsonObjectSize: MAX_BSON_OBJECT_SIZE,
                storageEngines: ['memory'],
                modules: [],
                ok: 1
            }),
            buildInfo: (conn, body) => commands.buildinfo(conn, body),
            endSessions: () => ({ ok: 1 }),
            killAllSessions: () => ({ ok: 1 }),
            getLastError: () => ({ err: null, n: 0, ok: 1 }),
            getCmdLineOpts: () => ({ argv: process.argv.slice(1), parsed: { net: { port: this.opts.port, bindIp: this.opts.bindIp }, storage: { dbPath: this.opts.dbpath } }, ok: 1 }),
            whatsmyuri: (conn) => ({ you: conn.remote, ok: 1 }),
            connectionStatus: () => ({ authInfo: { authenticatedUsers: [], authenticatedUserRoles: [] }, ok: 1 }),

            find: (conn, body, db) => {
                const name = collectionName(body, 'find');
                const coll = s.collection(db, name, false);
                let docs = coll ? coll.select(body.filter) : [];
                docs = sortDocs(docs, body.sort);
                const skip = Math.max(0, Number(body.skip || 0));
                if (skip) docs = docs.slice(skip);
                const limit = Number(body.limit || 0);
                if (limit) docs = docs.slice(0, Math.abs(limit));
                docs = applyProjection(docs, body.projection);
                return cursorReply(`${db}.${name}`, docs, body.batchSize, body.singleBatch || limit < 0);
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

            insert: (conn, body, db) => {
                const name = collectionName(body, 'insert');
                const docs = body.documents || [];
                const ordered = body.ordered !== false;
                const writeErrors = [];
                let n = 0;
                const coll = s.collection(db, name, true);
                for (let i = 0; i < docs.length; i++) {
                    let doc = docs[i];
                    if (doc._id === undefined) doc = withIdFirst(doc, new ObjectId());
                    try {
                        coll.add(doc);
                        n++;
                    } catch (err) {
                        if (!(err instanceof CommandError)) throw err;
                        writeErrors.push({ index: i, code: err.code, errmsg: err.message });
                        if (ordered) break;
                    }
                }
                s.markDirty(coll);
                const reply = { n, ok: 1 };
                if (writeErrors.length) reply.writeErrors = writeErrors;
                return reply;
            },

            update: (conn, body, db) => {
                const name = collectionName(body, 'update');
                const ordered = body.ordered !== false;
                const writeErrors = [];
                const upserted = [];
                let n = 0;
                let nModified = 0;
                const updates = body.updates || [];
                for (let i = 0; i < updates.length; i++) {
                    try {
                        const r = runUpdate(s, db, name, updates[i]);
                        n += r.n;
                        nModified += r.nModified;
                        if (r.upsertedId !== undefined) upserted.push({ index: i, _id: r.upsertedId });
                    } catch (err) {
                        if (!(err instanceof CommandError)) throw err;
                        writeErrors.push({ index: i, code: err.code, errmsg: err.message });
                        if (ordered) break;
                    }
                }
                const reply = { n, nModified, ok: 1 };
                if (upserted.length) reply.upserted = upserted;
                if (writeErrors.length) reply.writeErrors = writeErrors;
                return reply;
            },

            delete: (conn, body, db) => {
                const name = collectionName(body, 'delete');
                const coll = s.collection(db, name, false);
                let n = 0;
                for (const stmt of body.deletes || []) {
                    if (!coll) break;
                    const limit = Number(stmt.limit || 0);
                    const victims = coll.select(stmt.q, limit === 1 ? 1 : 0);
                    coll.removeMany(new Set(victims));
                    n += victims.length;
                    if (victims.length) s.markDirty(coll);
                }
                return { n, ok: 1 };
            },

            findAndModify: (conn, body, db) => {
                const name = collectionName(body, Object.keys(body)[0]);
                const coll = s.collection(db, name, false);
                let candidates = coll ? coll.select(body.query) : [];
                candidates = sortDocs(candidates, body.sort);
                const found = candidates[0];
                const project = (d) => (d ? applyProjection([d], body.fields)[0] : null);
                if (body.remove) {
                    if (found) {
                        coll.removeMany(new Set([found]));
                        s.markDirty(coll);
                    }
                    return { lastErrorObject: { n: found ? 1 : 0 }, value: project(found), ok: 1 };
                }
                if (!body.update) throw errors.failedToParse('Either an update or remove=true must be specified');
                const filter = found ? { _id: found._id } : body.query || {};
                const r = runUpdate(s, db, name, { q: filter, u: body.update, upsert: body.upsert, multi: false, arrayFilters: body.arrayFilters });
                const after = r.upsertedId !== undefined
                    ? s.collection(db, name, false).select({ _id: r.upsertedId })[0]
                    : found && s.collection(db, name, false).select({ _id: found._id })[0];
                const lastErrorObject = { n: r.n, updatedExisting: !!found };
                if (r.upsertedId !== undefined) lastErrorObject.upserted = r.upsertedId;
                const value = body.new ? after : found;
                return { lastErrorObject, value: project(value), ok: 1 };
            },

            aggregate: (conn, body, db) => {
                const target = body.aggregate;
                const pipeline = toQuery(body.pipeline || []);
                for (const stage of pipeline) {
                    const op = Object.keys(stage)[0];
                    if (op === '$out' || op === '$merge') throw errors.notImplemented(`${op} is not supported by this server`);
                }
                let input = [];
                let ns = `${db}.$cmd.aggregate`;
                if (typeof target === 'string') {
                    validateCollectionName(target);
                    const coll = s.collection(db, target, false);
                    input = coll ? coll.docs : [];
                    ns = `${db}.${target}`;
                }
                const out = new mingo.Aggregator(pipeline, AGGREGATE_OPTIONS).run(input);
                const batchSize = body.cursor && typeof body.cursor.batchSize === 'number' ? body.cursor.batchSize : undefined;
                return cursorReply(ns, out, batchSize, false);
            },

            count: (conn, body, db) => {
                const name = collectionName(body, 'count');
                const coll = s.collection(db, name, false);
                let n = coll ? coll.select(body.query).length : 0;
                n = Math.max(0, n - Math.max(0, Number(body.skip || 0)));
                const limit = Math.abs(Number(body.limit || 0));
                if (limit) n = Math.min(n, limit);
                return { n, ok: 1 };
            },

            distinct: (conn, body, db) => {
                const name = collectionName(body, 'distinct');
                const coll = s.collection(db, name, false);
                const docs = coll ? coll.select(body.query) : [];
                const out = new mingo.Aggregator([{ $unwind: { path: '$' + body.key, preserveNullAndEmptyArrays: false } }, { $group: { _id: '$' + body.key } }], AGGREGATE_OPTIONS).run(docs);
                return { values: out.map((d) => d._id).filter((v) => v !== undefined), ok: 1 };
            },

            create: (conn, body, db) => {
                const name = collectionName(body, 'create');
                if (s.collection(db, name, false)) throw errors.namespaceExists(`Collection ${db}.${name} already exists.`);
                s.collection(db, name, true);
                return { ok: 1 };
            },

            drop: (conn, body, db) => {
                const name = collectionName(body, 'drop');
                if (!s.dropCollection(db, name)) throw errors.namespaceNotFound();
                return { nIndexesWas: 1, ns: `${db}.${name}`, ok: 1 };
            },

            dropDatabase: (conn, body, db) => {
                s.dropDatabase(db);
                return { dropped: db, ok: 1 };
            },

            listCollections: (conn, body, db) => {
                const d = s.database(db, false);
                let infos = d ? Array.from(d.keys()).sort().map((name) => ({
                    name,
                    type: 'collection',
                    options: {},
                    info: { readOnly: false },
                    idIndex: { v: 2, key: { _id: 1 }, name: '_id_' }
                })) : [];
                if (body.filter && Object.keys(body.filter).length) infos = infos.filter(matcher(body.filter));
                if (body.nameOnly) infos = infos.map((i) => ({ name: i.name, type: i.type }));
                const batchSize = body.cursor && typeof body.cursor.batchSize === 'number' ? body.cursor.batchSize : undefined;
                return cursorReply(`${db}.$cmd.listCollections`, infos, batchSize, false);
            },

            listDatabases: (conn, body) => {
                let dbs = Array.from(s.dbs.keys()).sort().map((name) => {
                    let size = 0;
                    for (const c of s.dbs.get(name).values()) for (const d of c.docs) size += BSON.calculateObjectSize(toWire(d));
                    return { name, sizeOnDisk: size, empty: size === 0 };
                });
                if (body.filter && Object.keys(body.filter).length) dbs = dbs.filter(matcher(body.filter));
                const totalSize = dbs.reduce((a, d) => a + d.sizeOnDisk, 0);
                if (body.nameOnly) return { databases: dbs.map((d) => ({ name: d.name })), ok: 1 };
                return { databases: dbs, totalSize, totalSizeMb: Math.floor(totalSize / (1024 * 1024)), ok: 1 };
            },

            listIndexes: (conn, body, db) => {
                const name = collectionName(body, 'listIndexes');
                if (!s.collection(db, name, false)) throw errors.namespaceNotFound(`ns does not exist: ${db}.${name}`);
                return cursorReply(`${db}.${name}`, [{ v: 2, key: { _id: 1 }, name: '_id_' }], undefined, false);
            },

            // Indexes are accepted and ignored: every query scans the collection.
            createIndexes: (conn, body, db) => {
                const name = collectionName(body, 'createIndexes');
                const existed = !!s.collection(db, name, false);
                s.collection(db, name, true);
                return { numIndexesBefore: 1, numIndexesAfter: 1, createdCollectionAutomatically: !existed, note: 'indexes are not maintained by this server', ok: 1 };
            },

            dropIndexes: (conn, body, db) => {
                const name = collectionName(body, 'dropIndexes');
                if (!s.collection(db, name, false)) throw errors.namespaceNotFound(`ns not found ${db}.${name}`);
                return { nIndexesWas: 1, ok: 1 };
            }
        };
        return commands;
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
        const flags = msg.readUInt32LE(16);
        const checksum = (flags & 1) !== 0;
        const moreToCome = (flags & 2) !== 0;
        const end = msg.length - (checksum ? 4 : 0);
        let pos = 20;
        let body = null;
        const sequences = [];
        while (pos < end) {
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
        if (moreToCome) return;
        // flagBits 0, then one body section (kind 0).
        const payload = Buffer.concat([Buffer.alloc(5), serialize(response)]);
        this.reply(conn, requestId, OP_MSG, payload);
    }

    handleOpQuery(conn, requestId, msg) {
        let pos = 20;
        const zero = msg.indexOf(0, pos);
        const fullName = msg.toString('utf8', pos, zero);
        pos = zero + 1 + 8; // numberToSkip, numberToReturn
        const size = msg.readInt32LE(pos);
        let query = deserialize(msg.subarray(pos, pos + size));
        let response;
        if (fullName.endsWith('.$cmd')) {
            if (query.$query && isPlainObject(query.$query)) query = query.$query;
            query.$db = fullName.slice(0, -'.$cmd'.length);
            response = this.execute(conn, query);
        } else {
            response = { $err: 'OP_QUERY is only supported for commands', code: 5739101, ok: 0 };
        }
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
                    log('W', 'NETWORK', 4615611, conn.ctx, 'Unsupported opcode; closing the connection', { remote: conn.remote, opCode, compressed: opCode === OP_COMPRESSED });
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
        log('I', 'CONTROL', 20698, '-', '***** SERVER RESTARTED *****');
        log('I', 'CONTROL', 4615611, 'initandlisten', 'MongoDB starting', { pid: process.pid, port: o.port, dbPath: o.dbpath, architecture: '64-bit', host: os.hostname() });
        log('I', 'CONTROL', 23403, 'initandlisten', 'Build Info', { buildInfo: { version: VERSION, gitVersion: 'stand-in', environment: { distmod: 'stand-in', distarch: process.arch, node: process.version } } });
        log('I', 'CONTROL', 21951, 'initandlisten', 'Options set by command line', { options: { net: { bindIp: o.bindIp, port: o.port }, storage: { dbPath: o.dbpath } } });
        for (const arg of o.unknown) log('W', 'CONTROL', 20000, 'initandlisten', 'Ignoring an unsupported command line option', { option: arg });

        if (!Number.isInteger(o.port) || o.port < 0 || o.port > 65535) {
            log('F', 'CONTROL', 20574, 'initandlisten', 'Error during global initialization', { error: { code: 2, codeName: 'BadValue', errmsg: `Invalid port: ${o.port}` } });
            return 2;
        }
        let stat;
        try {
            stat = fs.statSync(o.dbpath);
        } catch (err) {
            stat = null;
        }
        if (!stat || !stat.isDirectory()) {
            log('E', 'CONTROL', 20557, 'initandlisten', 'DBException in initAndListen, terminating', { error: `NonExistentPath: Data directory ${o.dbpath} not found. Create the missing directory or specify another path using (1) the --dbpath command line option, or (2) by adding the 'storage.dbPath' option in the configuration file.` });
            return 100;
        }
        try {
            const files = this.storage.load();
            log('I', 'STORAGE', 22315, 'initandlisten', 'Opening the data files', { dbPath: o.dbpath, collections: files });
        } catch (err) {
            log('E', 'STORAGE', 22316, 'initandlisten', 'Failed to read the data files', { dbPath: o.dbpath, error: String(err && err.message || err) });
            return 100;
        }
        log('W', 'CONTROL', 22120, 'initandlisten', 'Access control is not enabled for the database. Read and write access to data and configuration is unrestricted', { tags: ['startupWarnings'] });

        const addresses = o.bindIp.split(',').map((a) => a.trim()).filter(Boolean);
        try {
            for (const address of addresses) {
                const server = net.createServer((socket) => this.onConnection(socket));
                await new Promise((resolve, reject) => {
                    server.once('error', reject);
                    server.listen(o.port, address, () => {
                        server.removeListener('error', reject);
                        resolve();
                    });
                });
                server.on('error', (err) => log('E', 'NETWORK', 23024, 'listener', 'Listener error', { error: err.message }));
                this.servers.push(server);
                log('I', 'NETWORK', 23015, 'listener', 'Listening on', { address });
            }
        } catch (err) {
            log('E', 'NETWORK', 23024, 'initandlisten', 'Failed to set up listener', { error: { code: 9001, codeName: 'SocketException', errmsg: err.message } });
            for (const s of this.servers) s.close();
            return 48;
        }
        log('I', 'NETWORK', 23016, 'listener', 'Waiting for connections', { port: o.port, ssl: 'off' });
        return 0;
    }

    shutdown(signal) {
        if (this.stopping) return;
        this.stopping = true;
        log('I', 'CONTROL', 23377, 'SignalHandler', 'Received signal', { signal: signal === 'SIGINT' ? 2 : 15, error: signal === 'SIGINT' ? 'Interrupt' : 'Terminated' });
        log('I', 'CONTROL', 4784900, 'SignalHandler', 'Shutting down', { signal });
        let code = 0;
        try {
            this.storage.flush();
        } catch (err) {
            code = 1;
            log('E', 'STORAGE', 22317, 'SignalHandler', 'Failed to write the data files', { error: String(err && err.message || err) });
        }
        for (const s of this.servers) s.close();
        for (const c of this.connections.values()) c.socket.destroy();
        log('I', 'CONTROL', 20565, 'SignalHandler', 'Now exiting');
        log('I', 'CONTROL', 23138, 'SignalHandler', 'Shutting down', { exitCode: code });
        process.stdout.write('', () => process.exit(code));
    }
}

async function main() {
    process.stdout.on('error', () => { /* the reader went away; nothing left to tell */ });
    const opts = parseArgs(process.argv.slice(2));
    if (opts.version) {
        process.stdout.write(`db version v${VERSION} (stand-in for local runs and tests, not MongoDB)\n`);
        return;
    }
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

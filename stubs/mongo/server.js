// Stand-in for a MongoDB server (none can be had on these machines): speaks the wire protocol on
// 127.0.0.1 and keeps every collection in memory. Query matching, sort, projection, update operators
// and aggregation are handed to mingo; BSON to the bson package. It answers the commands that the
// MongoDB driver sends for this project's repository calls; any other command answers ok: 0.
const net = require('net');
const { BSON } = require('bson');
const { find, aggregate, updateMany, updateOne } = require('mingo');

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const databases = new Map(); // db name -> Map(collection name -> array of documents)
let nextRequestId = 1;

function collection(db, name) {
  if (!databases.has(db)) databases.set(db, new Map());
  const colls = databases.get(db);
  if (!colls.has(name)) colls.set(name, []);
  return colls.get(name);
}

const hello = () => ({
  ismaster: true, isWritablePrimary: true, helloOk: true, maxBsonObjectSize: 16777216,
  maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
  minWireVersion: 0, maxWireVersion: 13, readOnly: false, ok: 1,
});

const commands = {
  hello, isMaster: hello, ismaster: hello,
  ping: () => ({ ok: 1 }),
  endSessions: () => ({ ok: 1 }),
  killCursors: (cmd) => ({ cursorsKilled: cmd.cursors || [], cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 }),
  insert(cmd, db) {
    const docs = collection(db, cmd.insert);
    const writeErrors = [];
    let n = 0;
    for (const [index, doc] of (cmd.documents || []).entries()) {
      if (docs.some((d) => BSON.serialize({ v: d._id }).equals(BSON.serialize({ v: doc._id })))) {
        writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${cmd.insert} index: _id_` });
        if (cmd.ordered !== false) break;
        continue;
      }
      docs.push(doc);
      n++;
    }
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },
  find(cmd, db) {
    let cursor = find(collection(db, cmd.find), cmd.filter || {}, cmd.projection);
    if (cmd.sort) cursor = cursor.sort(cmd.sort);
    if (cmd.skip) cursor = cursor.skip(cmd.skip);
    if (cmd.limit) cursor = cursor.limit(Math.abs(cmd.limit));
    return { cursor: { id: 0n, ns: `${db}.${cmd.find}`, firstBatch: cursor.all() }, ok: 1 };
  },
  aggregate(cmd, db) {
    const firstBatch = aggregate(collection(db, cmd.aggregate), cmd.pipeline || []);
    return { cursor: { id: 0n, ns: `${db}.${cmd.aggregate}`, firstBatch }, ok: 1 };
  },
  update(cmd, db) {
    const docs = collection(db, cmd.update);
    let n = 0, nModified = 0;
    for (const u of cmd.updates || []) {
      const result = (u.multi ? updateMany : updateOne)(docs, u.q || {}, u.u, { arrayFilters: u.arrayFilters });
      n += result.matchedCount;
      nModified += result.modifiedCount;
    }
    return { n, nModified, ok: 1 };
  },
  delete(cmd, db) {
    const docs = collection(db, cmd.delete);
    let n = 0;
    for (const d of cmd.deletes || []) {
      let matched = find(docs, d.q || {}).all();
      if (d.limit) matched = matched.slice(0, d.limit);
      for (const doc of matched) docs.splice(docs.indexOf(doc), 1);
      n += matched.length;
    }
    return { n, ok: 1 };
  },
};

function run(cmd) {
  const name = Object.keys(cmd)[0];
  const handler = Object.prototype.hasOwnProperty.call(commands, name) ? commands[name] : null;
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    return handler(cmd, cmd.$db || 'admin');
  } catch (e) {
    return { ok: 0, errmsg: String(e && e.message), code: 2, codeName: 'BadValue' };
  }
}

function header(length, responseTo, opCode) {
  const h = Buffer.alloc(16);
  h.writeInt32LE(length, 0);
  h.writeInt32LE(nextRequestId++, 4);
  h.writeInt32LE(responseTo, 8);
  h.writeInt32LE(opCode, 12);
  return h;
}

function handle(socket, msg) {
  const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
  if (opCode === OP_QUERY) {
    let pos = msg.indexOf(0, 20) + 1 + 8; // flags, collection name, skip and return counts
    const query = BSON.deserialize(msg.subarray(pos, pos + msg.readInt32LE(pos)));
    const doc = BSON.serialize(run(query.$query || query));
    const body = Buffer.alloc(20);
    body.writeInt32LE(1, 16); // one document returned
    socket.write(Buffer.concat([header(16 + 20 + doc.length, requestId, OP_REPLY), body, doc]));
    return;
  }
  if (opCode !== OP_MSG) return;
  const flags = msg.readUInt32LE(16);
  const end = msg.length - (flags & 1 ? 4 : 0);
  let pos = 20, cmd = {};
  while (pos < end) {
    const kind = msg[pos++], size = msg.readInt32LE(pos);
    if (kind === 0) {
      cmd = Object.assign(BSON.deserialize(msg.subarray(pos, pos + size)), cmd);
    } else {
      const nameEnd = msg.indexOf(0, pos + 4);
      const docs = [];
      for (let p = nameEnd + 1; p < pos + size; p += msg.readInt32LE(p)) docs.push(BSON.deserialize(msg.subarray(p, p + msg.readInt32LE(p))));
      cmd[msg.toString('utf8', pos + 4, nameEnd)] = docs;
    }
    pos += size;
  }
  const reply = run(cmd);
  if (flags & 2) return; // moreToCome: the client waits for no reply
  const doc = BSON.serialize(reply);
  socket.write(Buffer.concat([header(16 + 5 + doc.length, requestId, OP_MSG), Buffer.alloc(5), doc]));
}

net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      handle(socket, pending.subarray(0, length));
      pending = pending.subarray(length);
    }
  });
  socket.on('error', () => {});
}).listen(Number(process.env.MONGO_PORT || 27017), '127.0.0.1', () => {
  console.log(`mongo stand-in listening on 127.0.0.1:${process.env.MONGO_PORT || 27017}`);
});

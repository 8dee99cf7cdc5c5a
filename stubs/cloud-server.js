// Stand-in for the cloud control server, on 127.0.0.1 only.
// Usage: node cloud-server.js PORT [UPLOAD_FILE] [--ping-timeout MS] [--ping-interval MS]
// Speaks SocketCluster-style JSON frames: answers "#handshake", pings with "#1", sends "identify"
// on connect. Each line typed on stdin, "NAME JSON", is sent as an event (asking for an ack) to
// the oldest open connection. Every event, ack and binary frame received is printed as one line:
//   event NAME DATA | ack NAME {"error":…,"data":…} | binary BYTES FILE | connected N | closed N
// Binary frames (uploads) are appended to UPLOAD_FILE.
const fs = require('fs');
const os = require('os');
const path = require('path');
const readline = require('readline');
const { WebSocketServer } = require('ws');

const args = process.argv.slice(2);
const option = (name, fallback) => {
  const i = args.indexOf(name);
  return i >= 0 ? Number(args.splice(i, 2)[1]) : fallback;
};
const pingTimeout = option('--ping-timeout', 20000);
const pingInterval = option('--ping-interval', 8000);
const port = Number(args[0]);
const uploadFile = args[1] || path.join(os.tmpdir(), `cloud-upload-${port}.bin`);

let lastId = 0;
const connections = [];
const server = new WebSocketServer({ host: '127.0.0.1', port });

function send(conn, frame) {
  conn.ws.send(typeof frame === 'string' ? frame : JSON.stringify(frame));
}

function emit(conn, name, data) {
  const cid = ++conn.cid;
  conn.acks.set(cid, name);
  send(conn, { event: name, data, cid });
}

server.on('connection', (ws) => {
  const conn = { id: ++lastId, ws, cid: 0, acks: new Map() };
  connections.push(conn);
  console.log(`connected ${conn.id}`);
  ws.on('message', (message, isBinary) => {
    if (isBinary) {
      fs.appendFileSync(uploadFile, message);
      console.log(`binary ${message.length} ${uploadFile}`);
      return;
    }
    const text = message.toString();
    if (text === '#2') return;
    let frame;
    try { frame = JSON.parse(text); } catch (e) { console.log(`invalid ${text}`); return; }
    if (frame.rid !== undefined) {
      const name = conn.acks.get(frame.rid);
      conn.acks.delete(frame.rid);
      console.log(`ack ${name} ${JSON.stringify({ error: frame.error ?? null, data: frame.data ?? null })}`);
      return;
    }
    if (frame.event === '#handshake') {
      send(conn, { rid: frame.cid, data: { id: `socket-${conn.id}`, pingTimeout, isAuthenticated: true } });
      emit(conn, 'identify', {});
      return;
    }
    console.log(`event ${frame.event} ${JSON.stringify(frame.data ?? null)}`);
    if (frame.cid !== undefined) send(conn, { rid: frame.cid, error: null, data: null });
  });
  ws.on('close', () => {
    connections.splice(connections.indexOf(conn), 1);
    console.log(`closed ${conn.id}`);
  });
});

if (pingInterval > 0) {
  setInterval(() => connections.forEach((conn) => send(conn, '#1')), pingInterval);
}

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const match = line.trim().match(/^(\S+)\s*(.*)$/);
  if (!match) return;
  if (connections.length === 0) {
    console.log('no connection');
    return;
  }
  let data = null;
  try { data = match[2] ? JSON.parse(match[2]) : null; } catch (e) { console.log(`invalid ${match[2]}`); return; }
  emit(connections[0], match[1], data);
});

server.on('listening', () => console.log(`listening ${port}`));

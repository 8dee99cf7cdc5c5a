// Stand-in for a network decoder, on 127.0.0.1 only.
// Usage: node decoder.js [NAME] [CHANNELS]
// Answers the mDNS PTR query for _meldefen._tcp.local on 127.0.0.1:5353 with a TXT record named
// NAME, and serves on 127.0.0.1:8080: operationmode, decodesetup?ChNum=, info, about and
// connectTo/?sourcename=&ChNum=, which routes a source to a channel and prints it.
const dgram = require('dgram');
const http = require('http');

const name = process.argv[2] || 'Decoder-1';
const numChannels = Number(process.argv[3] || 2);
const channels = {};

function label(text) {
  const bytes = Buffer.from(text);
  return Buffer.concat([Buffer.from([bytes.length]), bytes]);
}

function record(namePointer, type, rdata) {
  const fields = Buffer.alloc(10);
  fields.writeUInt16BE(type, 0);
  fields.writeUInt16BE(1, 2);
  fields.writeUInt32BE(120, 4);
  fields.writeUInt16BE(rdata.length, 8);
  return Buffer.concat([Buffer.from([0xc0, namePointer]), fields, rdata]);
}

// The question's name (and type and class) is copied from the query; it starts at offset 12.
function answer(query) {
  let end = 12;
  while (query[end] !== 0) end += query[end] + 1;
  const question = query.subarray(12, end + 5);
  const header = Buffer.from([query[0], query[1], 0x84, 0x00, 0, 1, 0, 2, 0, 0, 0, 0]);
  // PTR: _meldefen._tcp.local -> NAME._meldefen._tcp.local; the TXT record's name points at NAME.
  const ptr = record(12, 12, Buffer.concat([label(name), Buffer.from([0xc0, 12])]));
  const nameOffset = 12 + question.length + 12;
  const txt = record(nameOffset, 16, label(`channels=${numChannels}`));
  return Buffer.concat([header, question, ptr, txt]);
}

const socket = dgram.createSocket('udp4');
socket.on('message', (query, peer) => {
  if (query.length > 12 && query.subarray(12).toString('latin1').includes('_meldefen')) {
    socket.send(answer(query), peer.port, peer.address);
  }
});
socket.bind(5353, '127.0.0.1', () => console.log('mdns 127.0.0.1:5353'));

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  const path = url.pathname.replace(/\/$/, '');
  const channel = Number(url.searchParams.get('ChNum'));
  let body;
  if (path === '/operationmode') {
    body = 'decode';
  } else if (path === '/decodesetup') {
    body = channel >= 1 && channel <= numChannels ? { ChNum: channel, SourceName: channels[channel] || 'None' } : { status: 'File Not Found!' };
  } else if (path === '/info') {
    body = { DeviceName: `Stand-in decoder (${numChannels} channels)` };
  } else if (path === '/about') {
    body = { HostName: name };
  } else if (path === '/connectTo' && channel >= 1 && channel <= numChannels) {
    channels[channel] = url.searchParams.get('sourcename');
    console.log(`connectTo channel ${channel}: ${channels[channel]}`);
    body = { ChNum: channel, SourceName: channels[channel] };
  } else {
    res.writeHead(404);
    res.end();
    return;
  }
  res.writeHead(200);
  res.end(typeof body === 'string' ? body : JSON.stringify(body));
}).listen(8080, '127.0.0.1', () => console.log('http 127.0.0.1:8080'));

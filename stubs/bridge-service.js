// Stand-in for the NDI Bridge Service API, on http://127.0.0.1:8090/api (port as an argument).
// connection_test_bitrate takes {"value": "<kbps>"} and refuses anything but a positive number;
// connection_test_start needs an accepted bitrate; connection_test_stop needs a running test;
// gpu_list names the NVIDIA GPUs the kernel driver lists (none without one).
const fs = require('fs');
const http = require('http');

const port = Number(process.argv[2] || 8090);
let bitrate = null;
let testRunning = false;

function gpus() {
  const dir = '/proc/driver/nvidia/gpus';
  if (!fs.existsSync(dir)) return [];
  return fs.readdirSync(dir).map((bus) => {
    const info = fs.readFileSync(`${dir}/${bus}/information`, 'utf8').match(/^Model:\s*(.*)$/m);
    return info ? info[1] : bus;
  });
}

const routes = {
  'POST /api/connection_test_bitrate': (body) => {
    const value = Number(body.value);
    if (!(value > 0)) return { success: false, error: `Invalid bitrate: ${body.value}` };
    bitrate = value;
    return { success: true, content: `Bitrate set to ${value}` };
  },
  'POST /api/connection_test_start': () => {
    if (bitrate === null) return { success: false, error: 'No bitrate set' };
    testRunning = true;
    return { success: true, content: `Connection test started at ${bitrate}` };
  },
  'POST /api/connection_test_stop': () => {
    if (!testRunning) return { success: false, error: 'Connection test is not running' };
    testRunning = false;
    return { success: true, content: 'Connection test stopped' };
  },
  'GET /api/gpu_list': () => ({ success: true, content: gpus() }),
};

http.createServer((req, res) => {
  let text = '';
  req.on('data', (chunk) => { text += chunk; });
  req.on('end', () => {
    const route = routes[`${req.method} ${req.url}`];
    let body = {};
    try { body = text ? JSON.parse(text) : {}; } catch (e) { /* an unreadable body counts as empty */ }
    const result = route ? route(body) : null;
    console.log(`${req.method} ${req.url} ${text} -> ${JSON.stringify(result)}`);
    res.writeHead(route ? 200 : 404, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(result ?? { success: false, error: 'Not found' }));
  });
}).listen(port, '127.0.0.1', () => console.log(`listening ${port}`));

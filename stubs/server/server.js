// Stands in for the game site's web host: serves example/ as the site, the built script, ss.js and jQuery, hands the
// PHP addresses to backend.js and, by Host header, the outside services' hosts to outside.js. Plain Node http/https.
// Both ports take http and https (by the first byte): Chromium's HSTS list turns //connect.facebook.net into https.
// Env: PORT (8080), HTTPS_PORT (8443), DATA_DIR (stubs/server/data), ADMIN_PASSWORD, SITE_VERSION (0).
'use strict';
const http = require('http'), https = require('https'), net = require('net'), fs = require('fs'), path = require('path');
const { execFileSync } = require('child_process');
const backend = require('./backend'), outside = require('./outside');

const ROOT = path.resolve(__dirname, '../..'), SITE = path.join(ROOT, 'example');
const DATA = path.resolve(process.env.DATA_DIR || path.join(__dirname, 'data'));
const TYPES = {
  '.html': 'text/html; charset=utf-8', '.js': 'application/javascript; charset=utf-8', '.css': 'text/css; charset=utf-8',
  '.xml': 'text/xml; charset=utf-8', '.json': 'application/json; charset=utf-8', '.txt': 'text/plain; charset=utf-8',
  '.png': 'image/png', '.gif': 'image/gif', '.ico': 'image/x-icon', '.svg': 'image/svg+xml',
};
// The fixed addresses index.html loads its scripts from.
const MOUNTS = {
  '/lib/jquery.js': 'node_modules/jquery/dist/jquery.js',
  '/lib/jquery-migrate.js': 'node_modules/jquery-migrate/dist/jquery-migrate.js',
  '/lib/ss.js': 'stubs/ScriptSharp/ss.js',
  '/bin/belrinia.js': 'bin/belrinia.js',
};

function sendFile(c, file) {
  fs.readFile(file, (err, buf) => {
    if (err) return c.send(404, TYPES['.txt'], 'not found\n');
    c.send(200, TYPES[path.extname(file).toLowerCase()] || 'application/octet-stream', buf);
  });
}

function siteFile(c) {
  if (c.req.method !== 'GET' && c.req.method !== 'HEAD') return c.send(405, TYPES['.txt'], 'method not allowed\n');
  if (MOUNTS[c.path]) return sendFile(c, path.join(ROOT, MOUNTS[c.path]));
  let p = c.path.endsWith('/') ? c.path + 'index.html' : c.path;
  const img = /\/sytenex\/base\/images\/[^/]+$/.exec(p); // asked for relative to whatever page the script runs on
  if (img && !fs.existsSync(path.join(SITE, p))) p = img[0];
  const file = path.join(SITE, path.normalize(p));
  if (!file.startsWith(SITE + path.sep)) return c.send(404, TYPES['.txt'], 'not found\n');
  sendFile(c, file);
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const parts = [];
    req.on('data', d => parts.push(d));
    req.on('end', () => resolve(Buffer.concat(parts).toString('utf8')));
    req.on('error', reject);
  });
}

async function handle(req, res) {
  const send = (status, type, body, headers) => {
    if (res.headersSent) return;
    res.writeHead(status, Object.assign({ 'Content-Type': type, 'Cache-Control': 'no-cache' }, headers));
    res.end(body);
  };
  try {
    const url = new URL(req.url, 'http://host');
    let p;
    try { p = decodeURIComponent(url.pathname); } catch { return send(400, TYPES['.txt'], 'bad address\n'); }
    const params = Object.fromEntries(url.searchParams);
    if (req.method === 'POST' && /urlencoded/.test(req.headers['content-type'] || ''))
      Object.assign(params, Object.fromEntries(new URLSearchParams(await readBody(req))));
    const c = {
      req, res, url, params, send, path: p, data: DATA, root: ROOT,
      host: (req.headers.host || '').replace(/:\d+$/, '').toLowerCase(),
      ip: (req.socket.remoteAddress || '').replace(/^::ffff:/, ''),
      file: f => sendFile(c, f),
      // JSON, or JSONP (callback(json) as script) when a callback param is given.
      reply(obj, status = 200) {
        const cb = params.callback, json = JSON.stringify(obj);
        if (cb) send(status, TYPES['.js'], `/**/${cb}(${json});`);
        else send(status, TYPES['.json'], json);
      },
    };
    if (!outside.handle(c) && !backend.handle(c)) siteFile(c);
  } catch (e) {
    console.error(e);
    send(500, TYPES['.txt'], 'server error\n');
  }
}

// A self-signed certificate for the https side (the Graph API's host), made once into the data folder.
function certificate() {
  const key = path.join(DATA, 'tls-key.pem'), cert = path.join(DATA, 'tls-cert.pem');
  if (!fs.existsSync(key) || !fs.existsSync(cert))
    execFileSync('openssl', ['req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:prime256v1', '-nodes',
      '-days', '3650', '-subj', '/CN=gamehub stand-in', '-keyout', key, '-out', cert, '-addext', 'subjectAltName=' +
      'DNS:graph.facebook.com,DNS:connect.facebook.net,DNS:*.gamehub.example,DNS:localhost,IP:127.0.0.1'], { stdio: 'ignore' });
  return { key: fs.readFileSync(key), cert: fs.readFileSync(cert) };
}

const port = (name, dflt) => (process.env[name] || '') === '' ? dflt : Number(process.env[name]);
fs.mkdirSync(DATA, { recursive: true });
backend.init(DATA);
outside.init(DATA);
const web = http.createServer(handle), tls = https.createServer(certificate(), handle);
const servers = [0, 1].map(() => net.createServer(sock => {
  sock.on('error', () => {});
  sock.once('data', buf => { // a TLS handshake starts with 0x16
    sock.pause();
    sock.unshift(buf);
    (buf[0] === 0x16 ? tls : web).emit('connection', sock);
    process.nextTick(() => sock.resume());
  });
}));
let waiting = 2;
servers.forEach((s, i) => s.listen(port(i ? 'HTTPS_PORT' : 'PORT', i ? 8443 : 8080), '127.0.0.1', () => {
  if (--waiting === 0) console.log(`listening http ${servers[0].address().port} https ${servers[1].address().port}`);
}));

// Starts the stand-in server on free loopback ports and Debian's Chromium with PLAN.md's flags and host rules.
const { chromium } = require('playwright-core');
const { spawn } = require('node:child_process');
const fs = require('node:fs'), net = require('node:net'), os = require('node:os'), path = require('node:path');

const SITE = 'http://www.gamehub.example/';

function freePort() {
  return new Promise(resolve => {
    const s = net.createServer().listen(0, '127.0.0.1', () => { const p = s.address().port; s.close(() => resolve(p)); });
  });
}

// One server (own data folder, ADMIN_PASSWORD "admin-secret") and one browser for a test file.
async function start(env = {}) {
  const port = await freePort(), httpsPort = await freePort();
  const dataDir = fs.mkdtempSync(path.join(os.tmpdir(), 'belrinia-'));
  const server = spawn(process.execPath, [path.join(__dirname, '../stubs/server/server.js')], {
    env: { ...process.env, PORT: port, HTTPS_PORT: httpsPort, DATA_DIR: dataDir, ADMIN_PASSWORD: 'admin-secret', ...env },
    stdio: ['ignore', 'pipe', 'inherit'],
  });
  await new Promise((resolve, reject) => {
    server.stdout.on('data', d => /listening/.test(d) && resolve());
    server.on('exit', code => reject(new Error('server exited ' + code)));
  });
  process.on('exit', () => server.kill());
  const rules = ['connect.facebook.net', 'freegeoip.net', 'ajax.googleapis.com', '*.gamehub.example', 'admin.melnebex.com']
    .map(h => `MAP ${h} 127.0.0.1:${port}`).concat(`MAP graph.facebook.com 127.0.0.1:${httpsPort}`).join(',');
  const browser = await chromium.launch({
    executablePath: '/usr/bin/chromium',
    args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking',
      '--disable-component-update', '--disable-sync', '--ignore-certificate-errors', `--host-resolver-rules=${rules}`],
  });
  return {
    dataDir, browser,
    read: name => fs.readFileSync(path.join(dataDir, name), 'utf8'),
    stop: async () => { await browser.close(); server.kill(); },
  };
}

// A fresh browser context on the example page; `before` is script run just before the page's entry points.
async function open(env, { url = SITE, before, context } = {}) {
  context = context || await env.browser.newContext({ ignoreHTTPSErrors: true });
  const page = await context.newPage();
  page.errors = [];
  page.on('pageerror', e => page.errors.push(e.message));
  page.on('console', m => m.type() === 'error' && page.errors.push(m.text()));
  // The inline entry-point script's first read of BelriniaSite runs `before`.
  if (before) await page.addInitScript(`{ let v; Object.defineProperty(window, 'BelriniaSite', { configurable: true,
    set(x) { v = x; }, get() { const s = document.currentScript;
      if (s && !s.src) { delete window.BelriniaSite; window.BelriniaSite = v; ${before} } return v; } }); }`);
  await page.goto(url);
  return page;
}

// Runs `body` (script that adds steps to the chain `aw`) committed to a parent Await, and gives
// { result } when the chain finishes or { error } when it fails.
function chain(page, body) {
  return page.evaluate(body => new Promise(resolve => {
    const parent = new ZendeNex.Await();
    parent.done = result => resolve({ result });
    parent.throwEx = ex => resolve({ error: ex.message });
    const aw = new ZendeNex.Await();
    eval(body);
    aw.commit(parent);
  }), body);
}

module.exports = { SITE, start, open, chain };

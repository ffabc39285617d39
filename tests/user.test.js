// Jobs 9-13: browser user, server files, mail, clipboard, action log.
const { before, after } = require('node:test');
const test = (name, fn) => require('node:test').test(name, { timeout: 20000 }, fn);
const assert = require('node:assert/strict');
const fs = require('node:fs');
const { start, open, chain } = require('./helpers');

let env;
before(async () => { env = await start(); });
after(() => env.stop());

// The example page once its session has come.
async function site(context, e = env) {
  const page = await open(e, { context });
  await page.waitForFunction(() => BrowserUser.Session.key && Snsb.get_masterId());
  return page;
}
const run = (page, fn, arg) => page.evaluate(fn, arg);
const navigates = (page, fn) => Promise.all([page.waitForNavigation(), run(page, fn)]);
// Signs this browser in, as the users' settings form does.
const signIn = (page, name) => run(page, n => fetch('sytenex/users/settings.php',
  { method: 'POST', body: new URLSearchParams({ displayname: n, action: 'signin' }) }), name);

test('job 9 browser user: values kept per MasterId, Save, geo info', async () => {
  const page = await site();
  const r = await run(page, () => {
    const id = Snsb.get_masterId(), r = {};
    BrowserUser.store('pos', { x: 3 });
    r.raw = localStorage.getItem('pos.' + id);
    Snsb.set_masterId('PXOTHER');
    r.other = BrowserUser.retrieve('pos');
    Snsb.set_masterId(id);
    r.back = BrowserUser.retrieve('pos');
    BrowserUser.remove('pos');
    r.gone = BrowserUser.retrieve('pos');
    return r;
  });
  assert.deepEqual(r, { raw: '{"x":3}', other: null, back: { x: 3 }, gone: null });
  const wait = await chain(page, `BrowserUser.geoInfo = {};
    aw.addAw(BrowserUser.waitGeoInfoAw).addDx(c => c.result = BrowserUser.geoInfo.ip);
    Snsb.defer(() => BrowserUser.getGeoInfoAw(ZendeNex.Await.get_asyncAw()));`);
  assert.equal(wait.result, '127.0.0.1');
  assert.equal((await chain(page, 'aw.addAw(BrowserUser.getGeoInfoAw)')).result.ip, '127.0.0.1');
  const [saved, id] = await run(page, () => (BrowserUser.save(), [JSON.parse(localStorage.BrowserUser), BrowserUser.data.id]));
  assert.equal(saved.id, id);
  assert.equal(saved.geoInfo.ip, '127.0.0.1');
  assert.ok(saved.dateSaved >= saved.dateCreated);
});

test('job 9 admin password: Session.admin only with the right one; Logout drops it', async () => {
  const context = await env.browser.newContext();
  await context.addInitScript(() => { sessionStorage.cookie = document.cookie; }); // what a load starts from
  const page = await site(context), sent = [];
  page.on('request', r => r.url().includes('file.session.php') && sent.push(r.url()));
  const admin = pw => chain(page, `BrowserUser.set_adminPassword(${JSON.stringify(pw)});
    aw.addAw(BrowserUser.reloadSessionAw).addDx(c => c.result = [BrowserUser.Session.admin, BrowserUser.get_adminPassword()])`);
  assert.deepEqual((await admin('wrong')).result, [false, null]);
  assert.deepEqual((await admin('admin-secret')).result, [true, 'admin-secret']);
  assert.ok(sent.length && !sent.some(u => u.includes('secret'))); // not in the address
  assert.equal(await run(page, () => localStorage.AdminPassword), undefined); // nor kept past the tab
  const [reply] = await Promise.all([page.waitForResponse(r => r.url().includes('file.session.php')),
    run(page, () => BrowserUser.logout())]);
  assert.equal((await reply.json()).admin, false);
  assert.match(await run(page, () => decodeURIComponent(sessionStorage.cookie)), /BelriniaSession=\{[^;]*"admin":false/);
  assert.equal(await run(page, () => BrowserUser.get_adminPassword()), null);
});

test('job 9 session cache: CacheSession, ClearUserCache, Relink', async () => {
  const page = await site();
  const cookies = () => run(page, () => ['BelriniaSession', 'SytenexMasterId'].map(ZendeNex.Storage.getCookie));
  await run(page, () => { BrowserUser.Session.user = { displayname: 'Zed' }; BrowserUser.cacheSession(); });
  const [cached, id] = await cookies();
  assert.deepEqual(cached.user, { displayname: 'Zed' });
  assert.equal(id, await run(page, () => Snsb.get_masterId()));
  await run(page, () => { localStorage['-CacheFbAuth'] = '{}'; BrowserUser.clearUserCache(); });
  assert.deepEqual(await cookies(), [null, null]);
  assert.deepEqual(await run(page, () => [Snsb.get_masterId(), localStorage['-CacheFbAuth']]), ['', undefined]);
  await navigates(page, () => BrowserUser.relink('/sitemap.xml'));
  assert.match(page.url(), /\/sitemap\.xml$/);
});

test('job 9 GetTopSession: a frame of the page takes the top page\'s session', async () => {
  const page = await site();
  await signIn(page, 'Ada'); // the frame's own session is now Ada's, the top page's is not
  await run(page, () => { const f = document.createElement('iframe'); f.name = 'inner'; f.src = '/'; document.body.append(f); });
  await page.waitForFunction(() => { const w = frames.inner; return w && w.BrowserUser && w.Config.userName; });
  const frame = page.frame('inner'), topId = await run(page, () => Snsb.get_masterId());
  const state = () => frame.evaluate(() => [BrowserUser.Session === top.BrowserUser.Session, Snsb.get_masterId()]);
  assert.notEqual((await state())[1], topId);
  await frame.evaluate(() => BrowserUser.getTopSession());
  assert.deepEqual(await state(), [true, topId]);
});

test('job 9 newer site version: Uri.MasterVersion raised and the page reloaded', async () => {
  const v3 = await start({ SITE_VERSION: '3' });
  try {
    const context = await v3.browser.newContext();
    await context.addInitScript(() => { sessionStorage.loads = +(sessionStorage.loads || 0) + 1; });
    const page = await site(context, v3);
    await page.waitForFunction(() => sessionStorage.loads === '2');
    assert.equal(await run(page, () => ZendeNex.Uri.get_masterVersion()), '3');
  } finally { await v3.stop(); }
});

const F = 'ZendeNex.Files.';
const store = (path, file, text, is64) => `aw.addDl(a => ${F}storeDataAw(a, '${path}', '${file}', ${JSON.stringify(text)}, ${!!is64}));`;

test('job 10 server files: stored text reads back, plain or already base64; a missing file gives null', async () => {
  const page = await site();
  const text = 'Ada: 12 ✓ «level 7»';
  const plain = await chain(page, store('games/ada', 'score.txt', text) + `aw.addAw(${F}getDataAw, 'games/ada', 'score.txt')`);
  assert.equal(plain.result, text);
  assert.equal(env.read('files/games/ada/score.txt'), text);
  const b64 = await chain(page, store('games', 'b.txt', Buffer.from(text).toString('base64'), true) + `aw.addAw(${F}getDataAw, 'games', 'b.txt')`);
  assert.equal(b64.result, text);
  const missing = await chain(page, `aw.addAw(${F}getDataAw, 'games', 'none.txt')`);
  assert.ok('result' in missing && missing.result == null);
});

test('job 10 rules: Files.GetDataAw and StoreDataAw with a wrong password fail; the file stays', async () => {
  const page = await site();
  await chain(page, store('keep', 'k.txt', 'mine'));
  await run(page, () => { BrowserUser.password = 'wrong'; });
  assert.match((await chain(page, `aw.addAw(${F}getDataAw, 'keep', 'k.txt')`)).error, /403/);
  assert.match((await chain(page, store('keep', 'k.txt', 'theirs'))).error, /403/);
  assert.equal(env.read('files/keep/k.txt'), 'mine');
});

const outbox = () => { try { return fs.readdirSync(env.dataDir + '/outbox'); } catch { return []; } };
const mail = (page, m) => chain(page, `aw.addDl(a => ZendeNex.CloudMail.sendMailAw(a, ${JSON.stringify(m)}))`);

test('job 11 mail: CloudMail.SendMailAw puts the mail in the outbox', async () => {
  const page = await site();
  const m = { to: 'bram@mail.example', subject: 'Level 7', content: 'Done ✓' };
  assert.ok('result' in await mail(page, m));
  const sent = outbox().map(f => JSON.parse(env.read('outbox/' + f)));
  assert.deepEqual(sent, [m]);
});

test('job 11 rules: a server error (no recipient) fails the Await and sends nothing', async () => {
  const page = await site();
  const before = outbox().length;
  assert.equal((await mail(page, { subject: 'Level 7', content: 'x' })).error, 'Send Mail Error');
  assert.equal(outbox().length, before);
});

test('job 12 clipboard: saved values come back after a reload, username stamped; not for another user', async () => {
  const page = await site();
  await signIn(page, 'Ada');
  await page.reload();
  await page.waitForFunction(() => Config.userName);
  const load = p => chain(p, 'ZendeNex.Cb.load(); aw.addAw(ZendeNex.Cb.waitLoadedAw).addDx(c => c.result = ZendeNex.Cb.dict)');
  assert.deepEqual((await load(page)).result, { username: 'Ada' });
  assert.ok('result' in await chain(page, 'ZendeNex.Cb.dict.level = 7; aw.addAw(ZendeNex.Cb.saveAw)'));
  await page.reload();
  assert.deepEqual((await load(page)).result, { username: 'Ada', level: 7 });
  // Loaded before the session is known, it is still the signed-in user's clipboard.
  await run(page, () => Snsb.set_masterId('PXSTALE'));
  const early = await open(env, { context: page.context(), before: 'ZendeNex.Cb.load();' });
  assert.deepEqual((await chain(early, 'aw.addAw(ZendeNex.Cb.waitLoadedAw).addDx(c => c.result = ZendeNex.Cb.dict)')).result, { username: 'Ada', level: 7 });
  assert.deepEqual(await run(page, () => (ZendeNex.Cb.erase(), ZendeNex.Cb.dict)), {});
  const id = await run(page, () => Snsb.get_masterId());
  const other = await site();
  await run(other, id => Snsb.set_masterId(id), id);
  assert.deepEqual((await load(other)).result, { username: null });
});

test('job 13 action log: Snsb.Ping and Inform.Error reach action.log; the last error is kept', async () => {
  const page = await site();
  const logged = fn => Promise.all([page.waitForResponse(r => r.url().includes('sql.log.php')), run(page, fn)]);
  await logged(() => Snsb.ping('Success', 'level 7 done'));
  await logged(() => Inform.error('Lost {0}', 'level 8'));
  const id = await run(page, () => Snsb.get_masterId());
  const lines = env.read('action.log').trim().split('\n').map(l => JSON.parse(l)).filter(l => l.UserId === id);
  assert.deepEqual(lines.map(l => [l.Item, l.Data]), [['Success', 'level 7 done'], ['Error', 'Lost level 8']]);
  assert.match(JSON.parse(await run(page, () => sessionStorage.SytenexLastError)), /^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d Lost level 8$/);
});

// Stands in for the site's PHP back end: sytenex/base/App/*.php (session, passkey-guarded file store, action log,
// mail outbox, stored "things") and the users' settings page sytenex/users/settings.php, under any path prefix.
// Kept in the data folder: sessions.json, things.json, files/, action.log, outbox/.
'use strict';
const fs = require('fs'), path = require('path'), crypto = require('crypto');

let DATA, sessions, things;
const COOKIE = 'snxsid';
const rnd = n => crypto.randomBytes(n).toString('hex');
const load = (name, dflt) => { try { return JSON.parse(fs.readFileSync(path.join(DATA, name), 'utf8')); } catch { return dflt; } };
function save(name, value) {
  const f = path.join(DATA, name);
  fs.writeFileSync(f + '.tmp', JSON.stringify(value));
  fs.renameSync(f + '.tmp', f);
}
const parseJson = s => { try { const v = JSON.parse(s); return v && typeof v === 'object' ? v : null; } catch { return null; } };
const esc = s => String(s == null ? '' : s).replace(/[&<>"']/g, ch => `&#${ch.charCodeAt(0)};`);

exports.init = dir => { DATA = dir; sessions = load('sessions.json', {}); things = load('things.json', []); };

// This browser's session, by the cookie; a new one (and the cookie) when asked to create.
function session(c, create) {
  const sid = (new RegExp(`(?:^|;\\s*)${COOKIE}=([0-9a-f]{48})(?:;|$)`).exec(c.req.headers.cookie || '') || [])[1];
  if (sid && sessions[sid]) return sessions[sid];
  if (!create) return null;
  const id = rnd(24);
  const s = sessions[id] = { key: rnd(20), passkey: rnd(16), userId: null, user: null, created: Date.now() };
  save('sessions.json', sessions);
  c.res.setHeader('Set-Cookie', `${COOKIE}=${id}; Path=/; HttpOnly; SameSite=Lax`);
  return s;
}
const identity = s => s.userId || s.key;

// The session whose passkey the call's password is; otherwise answers `fail` and gives null.
function guard(c, fail, status) {
  const s = session(c);
  if (s && c.params.password === s.passkey) return s;
  c.reply(fail, status);
  return null;
}
const fileGuard = c => guard(c, { result: false, msg: 'wrong password' }, 403);
const thingGuard = c => guard(c, { result: false, msg: 'not logged in: wrong or missing password', loginError: true, content: [] }, 200);

// data/files/<path>/<file>; null for a path with '..' or a file that is not one plain name.
function storedFile(c) {
  const segs = String(c.params.path || '').split(/[\\/]+/).filter(x => x && x !== '.');
  const file = String(c.params.file || '');
  if (segs.includes('..') || /[\\/\0]|^\.\.?$|^$/.test(file) || segs.some(x => x.includes('\0'))) return null;
  return { dir: path.join(DATA, 'files', ...segs), file };
}

const thingsReply = content => ({ result: true, msg: '', loginError: false, loginUnknown: false, loginDifferentUser: false, content });
const shown = t => ({ topic: t.topic, userId: t.userId, thing: t.thing, secret: t.secret });

const app = {
  'file.session.php'(c) {
    const s = session(c, true), pw = process.env.ADMIN_PASSWORD, given = c.params.adminPassword;
    c.reply({
      key: s.key, passkey: s.passkey, userId: s.userId, user: s.user,
      admin: !!pw && given === pw,
      version: Number(process.env.SITE_VERSION) || 0, reload: false, result: true, REMOTE_ADDR: c.ip,
    });
  },

  'sytenex.put.php'(c) {
    if (!fileGuard(c)) return;
    const f = storedFile(c), p = c.params;
    if (!f) return c.reply({ result: false, msg: 'bad path or file name' }, 400);
    if (typeof p.content64 !== 'string' || !/^[A-Za-z0-9+/=\s]*$/.test(p.content64))
      return c.reply({ result: false, msg: 'content64 must be base64' }, 400);
    const full = path.join(f.dir, f.file);
    if (!fs.existsSync(f.dir)) {
      if (p.createPath !== 'true') return c.reply({ result: false, msg: 'no such path' }, 404);
      fs.mkdirSync(f.dir, { recursive: true });
    }
    if (p.createFile !== 'true' && !fs.existsSync(full)) return c.reply({ result: false, msg: 'no such file' }, 404);
    fs.writeFileSync(full, Buffer.from(p.content64, 'base64').toString('utf8'));
    c.reply({ result: true });
  },

  'sytenex.get.php'(c) {
    if (!fileGuard(c)) return;
    const f = storedFile(c);
    if (!f) return c.reply({ result: false, msg: 'bad path or file name' }, 400);
    let content;
    try { content = fs.readFileSync(path.join(f.dir, f.file), 'utf8'); } catch (e) { if (e.code !== 'ENOENT') throw e; }
    c.reply(content === undefined ? { result: true } : { result: true, content });
  },

  'sql.log.php'(c) {
    const d = parseJson(c.params.Data);
    if (!d) return c.reply({ result: false, msg: 'Data must be JSON' }, 400);
    fs.appendFileSync(path.join(DATA, 'action.log'), JSON.stringify(d) + '\n');
    c.reply({ result: true });
  },

  'sendmail.php'(c) {
    const m = parseJson(c.params.Data);
    if (!m) return c.reply({ result: false, msg: 'Data must be JSON' }, 400);
    if (!String(m.to || '').trim()) return c.reply({ result: false, msg: 'no recipient' }, 400);
    const dir = path.join(DATA, 'outbox');
    fs.mkdirSync(dir, { recursive: true });
    fs.writeFileSync(path.join(dir, `${Date.now()}-${rnd(4)}.json`), JSON.stringify(m, null, 2));
    c.reply({ result: true });
  },

  'sql.topics.php'(c) {
    const s = thingGuard(c);
    if (!s) return;
    const { userId, topic } = c.params, me = identity(s);
    c.reply(thingsReply(things.filter(t => t.userId === userId && t.topic === topic && (!t.secret || t.owner === me)).map(shown)));
  },

  // Replaces the (userId, topic) thing; one stored by another session identity is not overwritten.
  'sql.store.php'(c) {
    const s = thingGuard(c);
    if (!s) return;
    const { userId, topic } = c.params, thing = parseJson(c.params.thing), me = identity(s);
    if (!userId || !topic || !thing) return c.reply(Object.assign(thingsReply([]), { result: false, msg: 'userId, topic and a JSON thing are needed' }), 400);
    const i = things.findIndex(t => t.userId === userId && t.topic === topic);
    if (i >= 0 && things[i].owner !== me)
      return c.reply(Object.assign(thingsReply([]), { result: false, msg: 'stored by another user', loginDifferentUser: true }));
    const t = { topic, userId, thing, secret: c.params.secret === 'true', owner: me, saved: Date.now() };
    if (i >= 0) things[i] = t; else things.push(t);
    save('things.json', things);
    c.reply(thingsReply([shown(t)]));
  },
};

function settingsForm(s, ret, msg) {
  const u = s.user || {};
  return `<!DOCTYPE html><html><head><meta charset="utf-8"><title>melnebex user settings</title></head><body>
<h1>melnebex user</h1><p>${s.userId ? `Signed in as <b>${esc(u.displayname)}</b> (${esc(u.email)}).` : 'Not signed in.'}</p>
${msg ? `<p class="error">${esc(msg)}</p>` : ''}<form method="post">
<p><label>Display name <input name="displayname" value="${esc(u.displayname)}"></label></p>
<p><label>Email <input name="email" type="email" value="${esc(u.email)}"></label></p>
<input type="hidden" name="return" value="${esc(ret)}">
<button name="action" value="signin">sign in</button> <button name="action" value="signout">sign out</button>
</form></body></html>`;
}

function settings(c) {
  const s = session(c, true), p = c.params, html = 'text/html; charset=utf-8';
  if (c.req.method !== 'POST') return c.send(200, html, settingsForm(s, p.return || ''));
  if (p.action === 'signout') {
    s.userId = null; s.user = null;
  } else {
    const name = String(p.displayname || '').trim(), email = String(p.email || '').trim();
    if (!name && !email) return c.send(400, html, settingsForm(s, p.return, 'Give a display name or an email.'));
    s.userId = 'PX' + crypto.createHash('sha1').update((email || name).toLowerCase()).digest('hex').slice(0, 16).toUpperCase();
    s.user = { displayname: name || email.split('@')[0], email };
  }
  save('sessions.json', sessions);
  c.send(302, html, '', { Location: p.return || '/' });
}

exports.handle = c => {
  const m = /\/sytenex\/base\/App\/([^/]+\.php)$/.exec(c.path);
  if (m) {
    const f = app[m[1]];
    if (f) f(c); else c.reply({ result: false, msg: `no such script: ${m[1]}` }, 404);
    return true;
  }
  if (/\/sytenex\/users\/settings\.php$/.test(c.path)) { settings(c); return true; }
  return false;
};

// Stands in for the outside services the code reaches at fixed addresses, chosen by the Host header: the Facebook
// JS SDK (connect.facebook.net; its browser side is fb-sdk.js), the Graph API (graph.facebook.com), freegeoip.net
// and Google's CDN (ajax.googleapis.com, serving jQuery UI from node_modules). Users table shared by SDK and Graph.
'use strict';
const fs = require('fs'), path = require('path'), crypto = require('crypto');

const USERS = [
  { id: '100001', name: 'Ada Lindqvist', first_name: 'Ada', last_name: 'Lindqvist', email: 'ada.lindqvist@fbmail.example', color: [59, 89, 152] },
  { id: '100002', name: 'Bram Okafor', first_name: 'Bram', last_name: 'Okafor', email: 'bram.okafor@fbmail.example', color: [152, 89, 59] },
];
let SECRET;
exports.init = dir => {
  const f = path.join(dir, 'fb-secret');
  try { SECRET = fs.readFileSync(f, 'utf8'); } catch { SECRET = crypto.randomBytes(24).toString('hex'); fs.writeFileSync(f, SECRET); }
};

const sign = s => crypto.createHmac('sha256', SECRET).update(s).digest('base64url');
const tokenOf = u => `EAAS${u.id}.${sign('token:' + u.id).slice(0, 32)}`;
const userOfToken = t => USERS.find(u => tokenOf(u) === t) || null;
function signedRequest(u) {
  const payload = Buffer.from(JSON.stringify({ algorithm: 'HMAC-SHA256', issued_at: Math.floor(Date.now() / 1000), user_id: u.id })).toString('base64url');
  return `${sign(payload)}.${payload}`;
}
const fbError = (code, message) => ({ error: { code, message, type: 'OAuthException' } });

// A 1×1 GIF of one colour.
const gif = ([r, g, b]) => Buffer.from([0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0, 0x80, 0, 0, r, g, b, 0, 0, 0,
  0x2c, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0, 0x3b]);

function sdk(c) {
  if (!/^\/[a-z]{2}_[A-Z]{2}\/(all|sdk)\.js$/.test(c.path)) return c.send(404, 'text/plain', 'not found\n');
  const users = USERS.map(u => ({ id: u.id, name: u.name, accessToken: tokenOf(u), signedRequest: signedRequest(u) }));
  const js = fs.readFileSync(path.join(__dirname, 'fb-sdk.js'), 'utf8').replace('/*USERS*/[]', JSON.stringify(users));
  c.send(200, 'application/javascript; charset=utf-8', js);
}

// /<id> or /me: the profile (email only to its own user's token); /<id>/picture, /me/picture: an image.
function graph(c) {
  c.res.setHeader('Access-Control-Allow-Origin', '*');
  const fail = e => c.reply(e, c.params.callback ? 200 : 400);
  const segs = c.path.split('/').filter(Boolean), tok = c.params.access_token, me = tok ? userOfToken(tok) : null;
  if (tok && !me) return fail(fbError(190, 'Invalid OAuth access token.'));
  if (segs[0] === 'me' && !me) return fail(fbError(2500, 'An active access token must be used to query information about the current user.'));
  const u = segs[0] === 'me' ? me : USERS.find(x => x.id === segs[0]);
  if (segs.length === 2 && segs[1] === 'picture')
    return u ? c.send(200, 'image/gif', gif(u.color)) : c.send(404, 'text/plain', 'no such user\n');
  if (segs.length !== 1 || !u) return fail(fbError(803, `(#803) Some of the aliases you requested do not exist: ${segs.join('/')}`));
  const profile = { id: u.id, name: u.name, first_name: u.first_name, last_name: u.last_name, link: `https://www.facebook.com/${u.id}` };
  if (me === u) profile.email = u.email;
  c.reply(profile);
}

// /json/ for the caller. No location data is kept, so the location fields stay empty/0.
function geo(c) {
  c.res.setHeader('Access-Control-Allow-Origin', '*');
  if (!/^\/json\/?$/.test(c.path)) return c.send(404, 'text/plain', '404 page not found\n');
  c.reply({ ip: c.ip, country_code: '', country_name: '', region_code: '', region_name: '', city: '', zipcode: '',
    latitude: 0, longitude: 0, metro_code: '', areacode: '' });
}

function cdn(c) {
  if (c.path !== '/ajax/libs/jqueryui/1/jquery-ui.min.js') return c.send(404, 'text/plain', 'not found\n');
  c.file(path.join(c.root, 'node_modules/jquery-ui-dist/jquery-ui.min.js'));
}

const HOSTS = { 'connect.facebook.net': sdk, 'graph.facebook.com': graph, 'freegeoip.net': geo, 'ajax.googleapis.com': cdn };
exports.handle = c => { const h = HOSTS[c.host]; if (h) h(c); return !!h; };

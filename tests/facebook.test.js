const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { start, open, chain } = require('./helpers');

let env;
before(async () => { env = await start(); });
after(() => env.stop());
const T = { timeout: 30000 };

// The page with FbApi.ignoreFacebook = ig set just before its entry points; sessionStorage counts loads and keeps
// the cache at unload.
async function openFb(ig) {
  const context = await env.browser.newContext({ ignoreHTTPSErrors: true });
  await context.addInitScript(`sessionStorage.loads = +(sessionStorage.loads || 0) + 1;
addEventListener('pagehide', () => sessionStorage.cache = localStorage.getItem('-CacheFbAuth'));`);
  return open(env, { context, before: `FbApi.ignoreFacebook = ${ig};` });
}
const known = p => p.waitForFunction(() => FbApi.get_userStatusKnown());
const login = p => p.evaluate(() => new Promise(r => FbApi.login(r, 'email')));
// Waits for a page that asked for no reload and shows `name` in the badge; gives its load count and cache.
async function settled(p, name) {
  await p.waitForFunction(n => window.FbApi && FbApi.get_userStatusKnown() && !Snsb.halt && jQuery('.FBUser').text() === n, name);
  return p.evaluate(() => [+sessionStorage.loads, JSON.parse(localStorage['-CacheFbAuth'] || null)]);
}
const switchTo = (p, id) => p.evaluate(id => localStorage['fbStandIn.auth'] = JSON.stringify({ userID: id }), id);

test('job 6 Facebook badge: none signed out; picture and name after FbApi.Login', T, async () => {
  const p = await openFb(false);
  await known(p);
  assert.equal(await p.locator('#BelriniaToolbar .FBUser').count(), 0);
  await login(p);
  await p.reload();
  await settled(p, 'Ada Lindqvist');
  const badge = await p.evaluate(async () => {
    const b = jQuery('.FBUser'), img = b.find('img.FBPict')[0];
    await img.decode();
    return [b.closest('#BelriniaToolbar').length, b.attr('title'), img.src, img.naturalWidth, FbApi.get_accessToken()];
  });
  assert.deepEqual(badge.slice(0, 4), [1, 'logged into Facebook as Ada Lindqvist',
    'https://graph.facebook.com/me/picture?access_token=' + badge[4], 1]);
  assert.match(badge[4], /^EAAS100001\./);
});

test('GetAuthAw: another user reloads with the cache cleared, the same user does not', T, async () => {
  const p = await openFb(false);
  await known(p);
  await login(p);
  await p.reload();
  const [loads] = await settled(p, 'Ada Lindqvist');
  await switchTo(p, '100002');
  await p.reload();
  const [after, cache] = await settled(p, 'Bram Okafor');
  assert.ok(after > loads + 1, 'the page reloaded itself');
  assert.equal(await p.evaluate(() => sessionStorage.cache), 'null');
  assert.deepEqual([cache.userID, cache.masterId], ['100002', 'FB100002']);
  await p.reload();
  assert.equal((await settled(p, 'Bram Okafor'))[0], after + 1, 'same user: no reload');
});

test('IgnoreFacebook: ignoreFb badge without name, another user does not reload', T, async () => {
  const p = await openFb(true);
  await known(p);
  await login(p);
  await p.reload();
  await p.waitForFunction(() => window.FbApi && FbApi.get_fbData());
  assert.deepEqual(await p.evaluate(() => [jQuery('.FBUser.ignoreFb').length, jQuery('.FBUser').text()]), [1, '']);
  await switchTo(p, '100002');
  await p.reload();
  await p.waitForFunction(() => JSON.parse(localStorage['-CacheFbAuth'] || '{}').userID === '100002');
  assert.deepEqual(await p.evaluate(() => [+sessionStorage.loads, Snsb.halt]), [3, false]);
});

test('GetAuthAw: cached reply used only with over five minutes left and the same MasterId', T, async () => {
  const p = await open(env);
  await known(p);
  const use = (ms, other) => p.evaluate(([ms, other]) => {
    localStorage['-CacheFbAuth'] = JSON.stringify({ userID: '7', name: 'Cached', connected: true,
      expiresAt: Date.now() + ms, masterId: Snsb.get_masterId() + other });
    let got = 'not at once';
    new ZendeNex.Await().addAw(FbApi.getAuthAw).addFn(() => got = [FbApi.get_authResponse().name, Config.userName]).commit();
    return got;
  }, [ms, other]);
  assert.deepEqual(await use(6 * 60000, ''), ['Cached', 'Cached']);
  assert.equal(await use(4 * 60000, ''), 'not at once');
  assert.equal(await use(6 * 60000, 'x'), 'not at once');
});

test('job 7 Facebook profile: GetUserAw, ReGetUserAw, GetDataAw, PictureUrl, FB prefix', T, async () => {
  const p = await open(env);
  const name = body => chain(p, body + '.addDx(a => a.result = FbApi.get_fbData().name)');
  assert.deepEqual(await name("aw.addAw(FbApi.getUserAw, 'FB100002')"), { result: 'Bram Okafor' });
  assert.deepEqual(await name("aw.addAw(FbApi.getUserAw, 'FB100001')"), { result: 'Bram Okafor' });
  assert.deepEqual(await name("aw.addAw(FbApi.reGetUserAw, 'FB100001')"), { result: 'Ada Lindqvist' });
  assert.equal((await chain(p, "aw.addAw(FbApi.getDataAw, '100002')")).result.name, 'Bram Okafor');
  assert.deepEqual(await chain(p, "aw.addAw(FbApi.getDataAw, 'FB999')"), { error: "Record doesn't exist" });
  assert.deepEqual(await p.evaluate(() => [FbApi.pictureUrl('FB100001'), FbApi.pictureUrl('100002')]),
    ['https://graph.facebook.com/100001/picture', 'https://graph.facebook.com/100002/picture']);
});

test('job 8 Facebook share and like: FbShareBtn, FbLikeBtn, ParseXFBML, RegisterOnLogin, ForLogin, GetScope', T, async () => {
  const p = await open(env);
  await known(p);
  const seen = await p.evaluate(() => new Promise(res => {
    const seen = [], like = DrateVan.FacebookCommon.fbLikeBtn('g 7&x');
    jQuery('body').append(`<div id=a>${like}</div><div id=b>${like}</div>`);
    FbApi.parseXFBML(jQuery('#a'));
    seen.push(jQuery('#a button.fb-standin-like').attr('title'), jQuery('#b button').length);
    FbApi.parseXFBML();
    seen.push(jQuery('#b button').length);
    FbApi.forLogin(null, () => {
      FbApi.registerOnLogin(() => seen.push('auth.login'));
      FbApi.login(() => FbApi.forLogin(a => {
        seen.push(a.userID, FbApi.scope.email);
        localStorage.removeItem('fbStandIn.auth');
        FbApi.getScope(() => res(seen.concat(FbApi.scope)));
      }), 'email');
    });
  }));
  assert.deepEqual(seen, ['http://www.gamehub.example/sytenex/base/App/gladheart.php?popid=g%207%26x', 0, 1,
    'auth.login', '100001', 1, null]);
  await p.evaluate(() => {
    window.open = (...a) => (window.opened = a, null);
    jQuery('body').append('<p style="height:3000px">');
    DrateVan.FacebookCommon.fbShareBtn('g 7&x', 'Share').css({ position: 'fixed', top: 40 }).appendTo('body');
    scrollTo(0, 900);
  });
  await p.click('a[title="Share on Facebook"]');
  assert.deepEqual(await p.evaluate(() => new Promise(r => setTimeout(() => r([opened, scrollY]), 50))), [[
    'https://www.facebook.com/sharer/sharer.php?u=http%3A%2F%2Fwww.gamehub.example%2Ffiles%2Fbelrinia%2FApp%2Fsql.img.php%3Fpopid%3Dg%25207%2526x',
    'facebook-share-dialog', 'width=626,height=436'], 900]);
});

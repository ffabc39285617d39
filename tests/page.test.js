// PLAN.md jobs 1-5 and 23: page start, sign-in, footer, game page start, toolbar, Config/SytenexSite.
const { test, before, after } = require('node:test');
const assert = require('node:assert/strict');
const { start, open, SITE } = require('./helpers');

let env;
before(async () => { env = await start(); });
after(() => env.stop());

const loaded = page => page.waitForFunction(() => BrowserUser.geoInfo.ip && BelriniaToolbar.buttons.login);
const sessions = () => Object.values(JSON.parse(env.read('sessions.json')));
// A page whose context logs requested addresses.
async function logged(url, init) {
  const context = await env.browser.newContext(), urls = [];
  context.on('request', r => urls.push(r.url()));
  if (init) await context.addInitScript(init);
  return { page: await open(env, { url, context }), urls };
}

test('job 1 page start: styles once, ConfigPage, toolbar, session, stored data, geo', async () => {
  // Signed in to Facebook: the badge fills the FbUserBtn slot reserved before the login button.
  const { page } = await logged(SITE, () => localStorage.setItem('fbStandIn.auth', '{"userID":"100001","scope":""}'));
  await loaded(page);
  await page.waitForSelector('.FBUser');
  const [key, passkey, id, margin, ...rest] = await page.evaluate(() => [BrowserUser.Session.key,
    BrowserUser.Session.passkey, BrowserUser.data.id, getComputedStyle(document.body).marginTop,
    jQuery('style:contains(BelriniaHomeTool)').length, jQuery('#logo a').attr('href'),
    jQuery('#footer-wrap .paragraph a').map((i, a) => a.href).get(), getComputedStyle(BelriniaToolbar.wrapper[0]).position,
    // Sorted: the login box goes first when the session reply comes within a poll of the bar's start.
    jQuery('#BelriniaToolbar>div').map((i, d) => d.className + ' ' + jQuery(d).find('a,.FBUser').attr('title')).get().sort(),
    jQuery('.BelriniaHomeTool a').attr('href') + ' ' + jQuery('.BelriniaHomeTool img').attr('src'),
    BrowserUser.geoInfo.ip, BrowserUser.data.geoInfo.ip, jQuery('#BelriniaToolBack')[0].getBoundingClientRect().bottom,
    (r => document.elementFromPoint(r.left + 2, r.top + 2).matches('#logo a'))(jQuery('#logo a')[0].getBoundingClientRect())]);
  assert.deepEqual(rest, [1, 'http://www.gamehub.example', ['http://www.melnebex.com/', 'http://taltenix.com/'],
    'fixed', ['BelriniaToolBtnBox BelriniaHomeTool melnebex home', 'BelriniaToolBtnBox logged into Facebook',
    'BelriniaToolBtnBox login to melnebex'], 'http://www.gamehub.example /files/belrinia/img2/PNLogoWithText.png',
    '127.0.0.1', '127.0.0.1', 31, true]);
  assert.ok(id && sessions().some(x => x.key === key && x.passkey === passkey));
  // Saved data is read back at the next start.
  await page.evaluate(() => BrowserUser.save());
  await page.reload();
  await loaded(page);
  assert.deepEqual(await page.evaluate(() => [BrowserUser.data.id, BrowserUser.data.geoInfo.ip]), [id, '127.0.0.1']);
  assert.deepEqual(page.errors, []);
  assert.equal(margin, '31px', 'body margin leaves room for the 31px bar');
});

test('job 2 sign-in state: login button, settings page, name shown and Config set', async () => {
  const page = await open(env);
  await loaded(page);
  assert.equal(await page.textContent('a[title="login to melnebex"] span.ToolBarBtn'), 'login');
  await page.click('a[title="login to melnebex"]');
  await page.waitForURL(/settings\.php/);
  assert.equal(page.url(), SITE + 'sytenex/users/settings.php?return=' + encodeURIComponent(SITE));
  await page.fill('input[name=displayname]', 'Cleo Marsh');
  await page.fill('input[name=email]', 'cleo@example.org');
  await page.click('button:text("sign in")');
  await page.waitForSelector('a[title="logged into melnebex as Cleo Marsh"] img[src="sytenex/base/images/user24.png"]');
  const { userId } = sessions().find(x => x.user && x.user.displayname === 'Cleo Marsh');
  assert.deepEqual(await page.evaluate(() => [Config.userName, Config.email, Config.userId]),
    ['Cleo Marsh', 'cleo@example.org', userId]);
  assert.equal(await page.locator('#BelriniaToolbar a[title^="login"]').count(), 0);
});

test('job 3 footer: sitemap links joined by bullets, index as home, play. host as www', async () => {
  const page = await open(env);
  await page.waitForSelector('#AllFooter a');
  const f = await page.evaluate(() => [jQuery('div.wsite-footer').text(), jQuery('#AllFooter a').map((i, a) => a.href).get()]);
  assert.deepEqual(f, ['home \u2022 games \u2022 belrinia', ['http://www.gamehub.example/index.html',
    'http://www.gamehub.example/games.html', 'http://www.melnebex.com/belrinia.html']]);
});

test('job 4 game page start: versioned custom.css, logo link, jQuery UI from the CDN', async () => {
  const { page, urls } = await logged(SITE);
  await page.waitForFunction(() => jQuery.ui && jQuery.fn.dialog);
  assert.ok(urls.some(u => u.startsWith('http://ajax.googleapis.com/ajax/libs/jqueryui/1/jquery-ui.min.js')));
  const r = await page.evaluate(() => {
    localStorage.setItem('@MasterVersion', '"7"');
    jQuery('#logo a').attr('href', '/');
    GameCommon.init();
    return [jQuery('link[rel=stylesheet]').map((i, l) => l.getAttribute('href')).get(), jQuery('#logo a').attr('href')];
  });
  assert.deepEqual(r, [['/files/belrinia/css/custom.css?v=0', '/files/belrinia/css/custom.css?v=7'], 'http://www.gamehub.example']);
});

test('job 5 toolbar buttons: link, click and element forms, replace in place, remove, spinner', async () => {
  const page = await open(env);
  await loaded(page);
  const r = await page.evaluate(() => {
    const T = BelriniaToolbar, hits = [], box = id => T.buttons[id], d = () => jQuery('#BelriniaToolbar>div');
    T.addOrSetButton('lnk', 'x.png', 'http://l.example/', 'c1');
    T.addOrSetButton('clk', 'a/b.png', () => hits.push('clk'));
    T.addOrSetButton('el', T.btn('tip', jQuery('<i>E</i>'), () => hits.push('el'), 'k'), 'c3');
    const lnk = box('lnk'), at = d().index(lnk[0]);
    box('clk').find('a').click(); box('el').find('a').click();
    const r = [lnk.attr('class'), lnk.find('a').attr('href'), lnk.find('img').attr('src'), box('clk').find('a').attr('href'),
      box('clk').find('img').attr('src'), box('el').attr('class'), box('el').children().attr('class'),
      box('el').find('a[title=tip] i').text(), hits.join()];
    T.addOrSetButton('lnk', jQuery('<b>R</b>'), 'cNew');
    r.push(d().index(box('lnk')[0]) === at, box('lnk').attr('class'), box('lnk').text());
    T.removeButton('clk'); T.removeButton('nope');
    T.spinner(true);
    const sp = box('spinner');
    r.push(sp.find('img.ToolBarSpinner').length, jQuery('img[src="a/b.png"]').length + ('clk' in T.buttons));
    T.spinner(false);
    return r.concat(box('spinner') === sp, sp.html());
  });
  assert.deepEqual(r, ['BelriniaToolBtnBox c1', 'http://l.example/', '/files/belrinia/img2/x.png', 'javascript:;',
    'a/b.png', 'BelriniaToolBtnBox c3', 'k BelriniaToolFace', 'E', 'clk,el',
    true, 'BelriniaToolBtnBox c1', 'R', // replaced in place, no new class
    1, 0, true, '<div class="ToolBarSpinner BelriniaToolFace"></div>']); // spinner on, 'clk' gone, spinner off in place
});

test('job 5 rule: no bar on admin.melnebex.com, calls before Load ignored', async () => {
  const page = await open(env, { url: 'http://admin.melnebex.com/' });
  await page.waitForFunction(() => BrowserUser.geoInfo.ip && BrowserUser.Session.key);
  assert.equal(await page.locator('#BelriniaToolWrapper').count(), 0);
  await page.evaluate(() => {
    BelriniaToolbar.addOrSetButton('early', jQuery('<i id=early>e</i>'));
    BelriniaToolbar.load();
    BelriniaToolbar.addOrSetButton('late', jQuery('<i id=late>l</i>'));
  });
  await page.waitForSelector('#BelriniaToolbar #late');
  assert.deepEqual(await page.evaluate(() => Object.keys(BelriniaToolbar.buttons)), ['late']);
});

test('job 23 Config: AfterConfig, toolbox paths, sharing API and FB.init on the blogs host', async () => {
  const { page, urls } = await logged('http://toolbox.gamehub.example/');
  await loaded(page);
  assert.deepEqual(await page.evaluate(() => {
    let ran = 0;
    Config.afterConfig(() => ran++);
    return [ran, Config.get_appPath(), Config.sessionPath, FbApi.sharingApi];
  }), [1, 'focuswheel/sytenex/base/App', 'focuswheel/sytenex/users', false]);
  assert.ok(urls.some(u => u.startsWith('http://toolbox.gamehub.example/focuswheel/sytenex/base/App/file.session.php')));
  const blog = await open(env, { url: 'http://blogs.gamehub.example/' });
  await blog.waitForFunction(() => FbApi.sharingApi === true);
  // A blog page brings the SDK itself (unless the code added it before SharingApi was set).
  await blog.evaluate(() => { document.getElementById('facebook-jssdk') || jQuery.getScript('//connect.facebook.net/en_US/all.js'); });
  await blog.waitForFunction(() => window.FB && FB._options);
  assert.equal(await blog.evaluate(() => FB._options.appId), '000000000000000');
});

test('job 23 rules: SytenexReady waits for jQuery; LoadUser, DeleteBtn, Construction', async () => {
  // The settings page has no site scripts.
  const page = await open(env, { url: SITE + 'sytenex/users/settings.php' });
  for (const u of ['/lib/ss.js', '/bin/belrinia.js']) await page.addScriptTag({ url: u });
  await page.evaluate(() => { window.ran = 0; DrateVan.SytenexSite.sytenexReady(() => ran++); });
  await page.waitForTimeout(100); // a while in which it must not run
  assert.equal(await page.evaluate(() => ran), 0);
  await page.addScriptTag({ url: '/lib/jquery.js' });
  await page.waitForFunction(() => ran === 1);
  await page.evaluate(() => BelriniaSite.LoadUser());
  await page.waitForFunction(() => BrowserUser.Session.key && BrowserUser.geoInfo.ip && FbApi.get_userStatusKnown());
  const r = await page.evaluate(() => {
    BelriniaSite.ConfigPage(); // adds the site styles the delete button uses
    const del = BelriniaSite.deleteBtn().appendTo('body'), c = jQuery('<div>').html(BelriniaSite.construction);
    return [BrowserUser.Session.key, del.css('background-image'), del.css('width'), c.find('img').attr('src'), c.text()];
  });
  assert.ok(sessions().some(x => x.key === r[0]));
  assert.deepEqual(r.slice(1), ['url("http://www.gamehub.example/files/belrinia/img2/closebtn16.png")', '16px',
    '/files/belrinia/img2/BlueConstruction100.png', 'Feature in developmentcoming soon!']);
});

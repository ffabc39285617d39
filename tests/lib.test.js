// Jobs 14-22: library members called from the example page.
const { test, before, after } = require('node:test');
const assert = require('node:assert/strict');
const { start, open, chain } = require('./helpers');
const eq = assert.deepEqual;
let env;
before(async () => { env = await start(); });
after(() => env.stop());
const it = (name, fn) => test(name, { timeout: 3e4 }, fn);
// The example page after its start (session in, master id set).
const pg = async () => { const p = await open(env); await p.waitForFunction(() => BrowserUser.Session.key); return p; };

it('job 14 Await chains (order, results, WaitDx, failures, ThrowAjax) and AwaitTimers', async () => {
  const p = await open(env);
  eq(await chain(p, `let n = 0; aw.addDl(a => setTimeout(() => a.done('a'), 30)).addDx(c => c.result += 'b')
    .waitDx(() => ++n > 3).addAw((a, x) => a.done(a.result + x + n), 'c')`), { result: 'abc4' });
  eq(await chain(p, `aw.addDl(a => setTimeout(() => a.throwAjax('Ajax Load Error', 'p/f', { status: 404 }, 'error', 'Fn')))
    .addFn(() => window.ran = 1)`), { error: 'Ajax Load Error: p/f error (HTTP 404) in Fn' });
  eq(await chain(p, `aw.addFn(() => { throw new Error('boom'); }).addFn(() => window.ran = 1)`), { error: 'boom' });
  const [n, hit] = await p.evaluate(() => new Promise(r => {
    const T = new AwaitTimers(), hit = [window.ran], at = x => () => hit.push(x);
    T.clearTimer(T.setTimeout(at('a'), 5)); T.setTimeout(at('b'), 80); T.setTimeout(at('c'), 10); T.setInterval(at('i'), 10);
    setTimeout(() => { T.clearAll(); const n = hit.length; setTimeout(() => r([n, hit]), 120); }, 45);
  }));
  eq([hit.length - n, ...[undefined, 'a', 'b', 'c', 'i'].map(x => hit.includes(x))], [0, true, false, false, true, true]);
});

it('job 15 Snsb: ids, WaitOn, Defer, NextGen/NowGen, id cookies, helpers', async () => {
  const p = await pg();
  const r = await p.evaluate(async () => {
    const S = Snsb, got = [], ck = n => (decodeURIComponent(document.cookie).match(n + '="([^"]*)') || [])[1];
    S.waitOn(v => got.push('wait ' + v), () => window.go, 0);
    S.defer(() => got.push('defer')); S.defer(() => got.push('now'), -1);
    got.push('sync'); window.go = 1;
    const f = $('<iframe srcdoc="<script src=/lib/jquery.js></script><b>x</b>">').appendTo('body')[0];
    await new Promise(d => f.onload = d);
    for (const v of ['', 'true', 'false']) { v && (localStorage['@NextGen'] = v); S.nextGen(() => got.push('next' + v), () => got.push('now' + v)); }
    S.nowGen(() => got.push('nowGen'));
    S.set_masterId('PX7');
    const ids = [ck('SytenexMasterId'), S.get_isPxUser()];
    S.set_masterId('');
    ids.push(ck('SytenexMasterId'), S.get_masterId());
    const a = $('<a href="#sw">s</a>').appendTo('body'), hits = [];
    $(document).on('click dblclick', e => hits.push(e.type));
    S.swallowAllMouseEvents(a).on('click', () => hits.push('other'));
    a[0].click(); a[0].dispatchEvent(new MouseEvent('dblclick', { bubbles: true }));
    const x = $(f.contentDocument.body).children(), set = fn => [...new Set(Array.from({ length: 300 }, fn))].sort();
    return [got, ck('NextGen'), ids, hits, location.hash, S.lastEvent.type, [S.get_newId(), S.get_newId()], [S.get_newGuid(), S.get_newGuid()],
      [null, 0, '', [], {}, [0], { a: 0 }, 'x', 1].map(v => S.isEmpty(v)), set(() => S.randomOf(3)), set(() => S.randIdx(3)),
      S.keyName('a.b.c'), S.valueList({ a: 1, b: 'x' }), S.jQWin(x) === f.contentWindow,
      S.jQTop(x) instanceof f.contentWindow.jQuery && S.jQTop(x)[0] === x[0]];
  });
  const [ids, guids] = r.splice(6, 2);
  eq(r, [['now', 'sync', 'defer', 'wait 1', 'now', 'nexttrue', 'nextfalse', 'nowGen'], 'true', ['PX7', true, undefined, ''], [], '', 'dblclick',
    [true, true, true, true, true, false, false, false, false], [1, 2, 3], [0, 1, 2], 'c', [1, 'x'], true, true]);
  for (const [v, re] of [[ids, /^\d+q\d+n\d+$/], [guids, /^[\da-f]{8}-[\da-f]{4}-4[\da-f]{3}-[89ab][\da-f]{3}-[\da-f]{12}$/]])
    assert.ok(v[0] !== v[1] && v.every(x => re.test(x)), v);
});

it('Snsb rules: WaitOn for a selector with no time-out, WaitOn time-out, AnonId only 40 characters', async () => {
  const p = await pg();
  const [late, never, anon] = await p.evaluate(async () => {
    const w = (c, ...ms) => new Promise(d => { const t = Date.now(); Snsb.waitOn(j => d([j.length, Date.now() - t]), c, ...ms); });
    const waits = Promise.all([w('#late'), w('#never', 150)]);
    setTimeout(() => $('<i id=late>').appendTo('body'), 60);
    const S = Snsb, ck = () => (decodeURIComponent(document.cookie).match(/SytenexAnonymousId="(\w*)/) || [])[1], k = 'k'.repeat(40);
    S.set_anonId(k); S.set_anonId('short'); S.set_anonId(k + 'x');
    const r = [S.get_anonId() === k, ck() === k];
    S.set_anonId(null); r.push(S.get_anonId(), ck());
    return [...await waits, r];
  });
  assert.ok(late[0] === 1 && late[1] >= 60 && never[0] === 0 && never[1] >= 150, `${late} ${never}`);
  eq(anon, [true, true, null, undefined]);
});

it('job 16 Rx: PrettyJson, AddCommas, FnStringify, public round trip, ReCast', async () => {
  const p = await open(env);
  eq(await p.evaluate(() => {
    const N = ZendeNex, s = new N.SessionData(), u = s.user = new N.PxSessionUser();
    u.displayname = 'Ada'; s.version = 3; s._secret = 'x'; s.$tmp = 1; s.fn = () => 1;
    const j = Rx.publicStringify(s), o = JSON.parse(j), b = Rx.publicParse(j), c = Rx.reCast({ email: 'e' }, N.PxSessionUser);
    return [Rx.prettyJson({ a: [1] }), Rx.prettyJson({ a: 1 }, ' '), Rx.addCommas('1234567'), Rx.addCommas('123'),
      Rx.fnStringify({ f: function f() { return 1; }, n: 2 }), o.__classname__, o.user.__classname__, '_secret' in o || '$tmp' in o || 'fn' in o,
      '__classname__' in s || '__classname__' in u || '__classname__' in b, b instanceof N.SessionData, b.user instanceof N.PxSessionUser,
      b.user.displayname, b.version, c instanceof N.PxSessionUser, c.email, c.displayname];
  }), ['{\n\t"a": [\n\t\t1\n\t]\n}', '{\n "a": 1\n}', '1,234,567', '123', '{"f":"function f() { return 1; }","n":2}',
    'ZendeNex.SessionData', 'ZendeNex.PxSessionUser', false, false, true, true, 'Ada', 3, true, 'e', null]);
});

it('Rx rule: ReClass of an unknown class warns, gives the object as it stands', async () => {
  const p = await open(env), warns = [];
  p.on('console', m => /Unable/.test(m.text()) && warns.push(m.type() + ' ' + m.text()));
  eq(await p.evaluate(() => ['ZendeNex.Nope', 'a b'].map(n => {
    const o = { __classname__: n, u: { __classname__: 'ZendeNex.PxSessionUser' } }, r = Rx.reClass(o);
    return [r === o, r.__classname__, r.u instanceof ZendeNex.PxSessionUser];
  })), [[true, 'ZendeNex.Nope', true], [true, 'a b', true]]);
  eq(warns, ['warning Unable to reconstruct ZendeNex.Nope class', 'warning Unable to reconstruct a b class']);
});

it('job 17 MyCss: AddStyleOnce, AddStyleTag, Remove/RestoreStyles, AlsoInjectToTop', async () => {
  const p = await pg();
  const [name, ...r] = await p.evaluate(async () => {
    const n = t => $('style').filter((i, s) => s.textContent === t).length, C = MyCss;
    const r = [C.addStyleOnce('.j{a:b}').attr('name'), C.addStyleOnce('.j{a:b}'), n('.j{a:b}')];
    r.push(C.addStyleOnce('J17', ' .k{} ').attr('name'), C.addStyleOnce('J17', '.other{}'), n('.k{}'), n('.other{}'));
    C.addStyleTag('/x.css');
    const all = $('style').length;
    C.removeStyles(); r.push($('link[href="/x.css?v=0"]').length, $('style').length);
    C.restoreStyles(); r.push($('style').length === all, n('.k{}'));
    const f = $('<iframe src="/">').appendTo('body')[0];
    await new Promise(d => f.onload = d);
    const F = f.contentWindow.MyCss; F.alsoInjectToTop = true; F.addStyleOnce('J17f', '.f{}');
    return [...r, n('.f{}'), $('style[name=J17f]', f.contentDocument).length];
  });
  assert.match(name, /^\d+q\d+n\d+$/);
  eq(r, [null, 1, 'J17', null, 1, 0, 1, 0, true, 1, 1, 1]);
});

it('job 18 Metrics and Dom: sizes, text, owners, UnFocus, scrolling, Rotate', async () => {
  const p = await pg();
  const r = await p.evaluate(() => {
    const M = ZendeNex.Metrics, D = ZendeNex.Dom, de = document.documentElement, b = document.body, h = $('h1');
    $('<div style="height:3000px">').appendTo(b); $('<p id=low>low</p>').appendTo(b);
    const f = $('<iframe>').appendTo(b)[0], fe = $(f.contentDocument.body), i = $('<input>').appendTo(b).focus(), t = M.textMetrics(h, 'Hello');
    scrollTo(0, 1500); D.unFocus(); const y = scrollY; scrollTo(0, 0); D.rotate($(f), 30);
    window.evs = []; $(document).on('AfterScrollTopEv AfterScrollBottomEv', e => evs.push(e.type));
    return [M.documentWidth() === $(document).width(), M.documentHeight() > 3000, M.windowWidth() === Math.min(innerWidth, de.clientWidth, b.clientWidth),
      M.windowHeight() === de.clientHeight, t[0] > 30, M.textMetrics(h, 'HelloHello')[0] > t[0], t[1] > M.textMetrics($('p'), 'Hello')[1],
      M.ownerWindow(fe)[0] === f.contentWindow, M.ownerDocument(fe)[0] === f.contentDocument, M.ownerBody(fe)[0] === fe[0],
      document.activeElement === b, $('input').length, y, f.style.transform,
      [$('#low').offset().top + $('#low').outerHeight() - de.clientHeight + 5, h.offset().top - 5].map(Math.round)];
  }), want = r.pop();
  eq(r, [true, true, true, true, true, true, true, true, true, true, true, 1, 1500, 'rotate(30deg)']);
  const go = async (fn, arg) => { await chain(p, `aw.addAw(ZendeNex.Dom.${fn}, ${arg})`); return p.evaluate(() => [scrollY, evs.splice(0)]); };
  eq(await go('scrollInViewAw', '$("#low")'), [want[0], ['AfterScrollBottomEv']]);
  eq(await go('scrollInViewAw', '$("h1")'), [want[1], ['AfterScrollTopEv']]);
  eq(await go('scrollInViewAw', '$("h1")'), [want[1], []]);
  eq(await go('scrollToPosAw', 123), [123, []]);
});

it('job 19 OnScreen: TransAbsoTo, ApplyTo, ApplyStyles, GetMetricsFrom', async () => {
  const p = await open(env);
  eq(await p.evaluate(() => {
    const box = $('<div style="position:absolute"><div>c</div></div>').appendTo($('<div style="position:absolute;top:100px;left:50px">').appendTo('body'));
    const o = new OnScreen(); o.aTop = 300; o.aLeft = 80;
    const moved = [o.transAbsoTo(box).top, o.left];
    o.width = 30; o.height = 40; o.style = 'color: blue'; o.css = { fontSize: '9px' };
    const m = new OnScreen().getMetricsFrom(o.applyTo(box) && box);
    return [moved, box.children().attr('style'), [m.aTop, m.aLeft, m.top, m.left, m.width, m.height, m.fontSize]];
  }), [[200, 30], 'color: blue; font-size: 9px;', [300, 80, 300, 80, 30, 40, 16]]);
});

it('job 20 ToolTips: hover shows the tip, follows the mouse; RemoveTip, ClearTips', async () => {
  const p = await open(env), at = async (x, y, c) => {
    await p.mouse.move(x, y);
    return p.evaluate(c => { const T = ZendeNex.ToolTips; eval(c); const t = $('.tooltip'), e = $('#tt'); return [t.text(), t.css('left'), t.css('top'), e.attr('title'), e.data('tipText')]; }, c);
  };
  await at(0, 0, `T.addTo($('<b id=tt title="Tip text" style="position:absolute;left:300px;top:300px;width:99px">x</b>').appendTo('body'))`);
  const out = ['', undefined, undefined, 'Tip text', 'Tip text'];
  eq(await at(320, 305), ['Tip text', '345px', '315px', undefined, 'Tip text']);
  eq(await at(330, 310), ['Tip text', '355px', '320px', undefined, 'Tip text']);
  eq(await at(10, 10), out);
  eq(await at(320, 305, 'T.clearTips()'), out);
  await at(10, 10, 'T.removeTip($("#tt"), true)');
  eq(await at(320, 305), out);
  eq((await at(320, 305, 'T.removeTip($("#tt"))'))[3], '');
  await at(10, 10, `T.addTo($('<b title="Press <Enter> to send" style="position:absolute;left:500px;top:300px">x</b>').appendTo('body'))`);
  eq((await at(505, 305))[0], 'Press <Enter> to send'); // the title is text, not markup
});

it('job 21 Tables.AsTable: header from the first row, skipped columns', async () => {
  const p = await open(env);
  eq(await p.evaluate(() => {
    const list = [{ a: 1, b: '<i>', c: null }, { a: 2, b: 'y', c: 3 }], T = ZendeNex.Tables;
    return [T.asTable(list), T.asTable(list, { skip: ['b'] })].map(t => t.find('tr').map((i, r) => r.innerHTML).get());
  }), [['<th>a</th><th>b</th><th>c</th>', '<td>1</td><td>&lt;i&gt;</td><td></td>', '<td>2</td><td>y</td><td>3</td>'],
    ['<th>a</th><th>c</th>', '<td>1</td><td></td>', '<td>2</td><td>3</td>']]);
});

it('job 22 Inform: Debug/Trace only when on; Warn, RawError, Dump, Event, Mark', async () => {
  const p = await open(env), msgs = [];
  p.on('console', m => /JQMIGRATE/.test(m.text()) || msgs.push(m.type() + ' ' + m.text()));
  const say = () => p.evaluate(() => {
    const I = Inform; I.debug('d {0}', 1); I.trace('t {0}', 2); I.warn('w {0}', 3); I.rawError('e {0}', 4); I.dump({ a: 1 }, 'obj');
    (function caller() { I.event(arguments, 'hi'); })();
    I.markSt(); return new Promise(d => setTimeout(() => d(I.mark()), 60));
  });
  await say();
  eq(msgs.splice(0), ['warning w 3', 'error e 4', 'log {\n\t"a": 1\n}']);
  await p.evaluate(() => { localStorage['@SytenexDebug'] = localStorage['@SytenexTrace'] = 'true'; });
  await p.reload();
  await say();
  for (const re of [/^warning D\d+: \[VallaVoMain\$load\] VallaVoMain begin$/, /^warning D\d+: d 1$/, /^log Trace: t 2$/,
    /^warning D\d+: .*Dump of object "obj"$/, /^warning D\d+: \[caller\] hi$/, /^warning D\d+: Mark (0\.0[5-9]|0\.[1-9]|[1-9])/])
    assert.ok(msgs.some(m => re.test(m)), `${re} in ${msgs.join('|')}`);
});

/* Stands in for the Facebook JavaScript SDK (//connect.facebook.net/en_US/all.js), served by outside.js, which fills
   in the users table ({id, name, accessToken, signedRequest}, shared with the Graph stand-in).
   Sign-in is kept in localStorage under "fbStandIn.auth" as JSON {"userID":"100001","scope":"email,publish_stream"}:
   FB.login writes the table's first user; write another user's id there to switch users (the token comes from the
   table); remove the key to sign out. */
(function () {
  var USERS = /*USERS*/[], KEY = 'fbStandIn.auth', subs = {}, seq = 0;
  var src = (document.currentScript && document.currentScript.src) || '';

  function stored() { try { return JSON.parse(localStorage.getItem(KEY)) || null; } catch (e) { return null; } }
  function user() {
    var a = stored();
    for (var i = 0; a && i < USERS.length; i++) if (USERS[i].id === String(a.userID)) return USERS[i];
    return null;
  }
  function status() {
    var u = user();
    return u ? { status: 'connected', authResponse: { userID: u.id, accessToken: u.accessToken, expiresIn: 3600, signedRequest: u.signedRequest } }
      : { status: 'unknown', authResponse: null };
  }
  function fire(name, r) { var l = (subs[name] || []).slice(); for (var i = 0; i < l.length; i++) l[i](r); }
  function later(fn) { setTimeout(fn, 0); }
  function words(s) { return String(s || '').split(/[\s,]+/).filter(Boolean); }

  var FB = window.FB = {
    init: function (opts) { FB._options = opts || {}; if (opts && opts.xfbml) FB.XFBML.parse(); },
    getLoginStatus: function (fn) { var r = status(); later(function () { if (fn) fn(r); }); },
    getAuthResponse: function () { return status().authResponse; },
    // Signs in as the first user (or keeps the one signed in), adding the asked scope to the granted one.
    login: function (fn, opts) {
      var a = stored(), was = user(), scope = words(opts && opts.scope);
      if (was) scope = words(a.scope).concat(scope.filter(function (w) { return words(a.scope).indexOf(w) < 0; }));
      localStorage.setItem(KEY, JSON.stringify({ userID: was ? was.id : USERS[0].id, scope: scope.join(',') }));
      var r = status();
      later(function () {
        if (!was) { fire('auth.authResponseChange', r); fire('auth.login', r); }
        if (fn) fn(r);
      });
    },
    // /me/permissions from the granted scope; anything else is asked of the Graph API as JSONP.
    api: function (p) {
      var fn = [].slice.call(arguments, 1).filter(function (x) { return typeof x === 'function'; })[0] || function () {};
      var au = status().authResponse, path = String(p).charAt(0) === '/' ? String(p) : '/' + p;
      if (/^\/me\/permissions\/?$/.test(path)) {
        var flags = { installed: 1, public_profile: 1 };
        words((stored() || {}).scope).forEach(function (w) { flags[w] = 1; });
        return later(function () {
          fn(au ? { data: [flags] } : { error: { code: 2500, message: 'An active access token must be used.', type: 'OAuthException' } });
        });
      }
      var cb = 'fbStandInCb' + (++seq), s = document.createElement('script');
      var done = function (d) { delete window[cb]; if (s.parentNode) s.parentNode.removeChild(s); fn(d); };
      window[cb] = done;
      s.onerror = function () { done({ error: { code: 1, message: 'network error', type: 'Exception' } }); };
      s.src = 'https://graph.facebook.com' + path + (path.indexOf('?') < 0 ? '?' : '&') +
        (au ? 'access_token=' + encodeURIComponent(au.accessToken) + '&' : '') + 'callback=' + cb;
      document.getElementsByTagName('head')[0].appendChild(s);
    },
    Event: {
      subscribe: function (name, fn) { (subs[name] = subs[name] || []).push(fn); }
    },
    // Renders each not yet rendered .fb-like in el (or the document) as a plain "Like" button.
    XFBML: {
      parse: function (el) {
        el = el || document;
        var l = [].slice.call(el.querySelectorAll('.fb-like'));
        if (el.className && / fb-like /.test(' ' + el.className + ' ')) l.unshift(el);
        l.forEach(function (e) {
          if (e.getAttribute('fb-xfbml-state')) return;
          e.setAttribute('fb-xfbml-state', 'rendered');
          var b = document.createElement('button');
          b.className = 'fb-standin-like';
          b.title = e.getAttribute('data-href') || location.href;
          b.textContent = 'Like';
          e.appendChild(b);
        });
      }
    }
  };

  // As the real SDK: fbAsyncInit once loaded, then the current status to auth.authResponseChange subscribers.
  later(function () {
    if (typeof window.fbAsyncInit === 'function') window.fbAsyncInit();
    if (/[#&?]xfbml=1/.test(src)) FB.XFBML.parse();
    later(function () { fire('auth.authResponseChange', status()); });
  });
})();

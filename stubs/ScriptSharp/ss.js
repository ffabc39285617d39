// ss.js: stand-in for Script#'s runtime script; only the helpers that bin/belrinia.js calls. Load it before belrinia.js.
window.ss = {
    // Puts a class at window.<full name> (making its namespace objects), records the name, sets up inheritance.
    cls: function (name, ctor, base) {
        var parts = name.split('.'), o = window;
        for (var i = 0; i < parts.length - 1; i++) o = o[parts[i]] = o[parts[i]] || {};
        o[parts[parts.length - 1]] = ctor;
        ctor.__typeName = name;
        if (base) {
            ctor.prototype = Object.create(base.prototype);
            ctor.prototype.constructor = ctor;
        }
        return ctor;
    },
    // Full name of a type: the registered name, else the script's own (a plain object's type gives 'Object').
    typeName: function (t) {
        return t.__typeName || t.name || 'Object';
    },
    // String.Format: {n} is argument n (null gives ''), {{ and }} are braces.
    format: function (f) {
        var args = arguments;
        return String(f).replace(/\{\{|\}\}|\{(\d+)\}/g, function (m, n) {
            if (n === undefined) return m.charAt(0);
            var v = args[+n + 1];
            return v == null ? '' : String(v);
        });
    },
    // An instance method as a delegate: always runs on o.
    bind: function (o, name) {
        var f = o[name];
        return function () { return f.apply(o, arguments); };
    }
};

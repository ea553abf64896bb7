// Stand-in for the Script# runtime (mscorlib.js), which no registry here serves: the few helpers the
// stand-in compiler's output (Emitter.cs) and the declarations' templates (decl/) call.
var ss = {
    // Class setup: base prototype chain, members on the prototype, full name for Type.FullName.
    cls: function (ctor, name, base, members) {
        if (base) { ctor.prototype = Object.create(base.prototype); ctor.prototype.constructor = ctor; }
        for (var k in members) ctor.prototype[k] = members[k];
        ctor.__typeName = name;
        return ctor;
    },
    // A C# property with bodies: a real accessor.
    prop: function (o, name, get, set) {
        Object.defineProperty(o, name, { get: get || undefined, set: set || undefined, enumerable: true, configurable: true });
    },
    // Object initializer on a constructed object: assignments go through setters.
    init: function (o, values) { for (var k in values) o[k] = values[k]; return o; },
    // Lambdas and method groups that use this.
    bind: function (o, f) { return f == null ? f : function () { return f.apply(o, arguments); }; },
    // foreach: arrays and array-likes as they are; any other object as {key, value} pairs (null throws).
    enumerate: function (o) {
        if (typeof o.length === 'number' && typeof o !== 'function') return o;
        var a = [];
        for (var k in o) a.push({ key: k, value: o[k] });
        return a;
    },
    // Temporary for ?? on a left side that must be evaluated once.
    t: null,
    // is / as: t is a typeof name ('string', 'number', ..) or a constructor.
    isInstance: function (v, t) {
        return v != null && (typeof t === 'string' ? typeof v === t : v instanceof t || v.constructor === t);
    },
    safeCast: function (v, t) { return ss.isInstance(v, t) ? v : null; },
    // Type.GetType / Type.FullName.
    getType: function (o) { return o == null ? null : o.constructor; },
    typeName: function (t) { return t == null ? null : t.__typeName || t.name; },
    // Dictionary("k1", v1, "k2", v2, ..) and its Count / Clear.
    dict: function () {
        var d = {};
        for (var i = 0; i + 1 < arguments.length; i += 2) d[arguments[i]] = arguments[i + 1];
        return d;
    },
    keys: function (d) { var a = []; for (var k in d) a.push(k); return a; },
    count: function (d) { return ss.keys(d).length; },
    clearKeys: function (d) { for (var k in d) delete d[k]; },
    // string.Format: {n} filled (null and undefined give ""), {{ and }} are braces.
    format: function (fmt) {
        var args = arguments;
        return String(fmt).replace(/\{\{|\}\}|\{(\d+)(?:[,:][^}]*)?\}/g, function (m, i) {
            if (m === '{{') return '{';
            if (m === '}}') return '}';
            var v = args[+i + 1];
            return v == null ? '' : String(v);
        });
    },
    // Date.Format with the .NET custom formats src/ uses: hh mm tt zzz.
    formatDate: function (d, f) {
        var pad = function (n) { return (n < 10 ? '0' : '') + n; };
        var H = d.getHours(), o = -d.getTimezoneOffset(), a = Math.abs(o);
        var v = { hh: pad(H % 12 || 12), mm: pad(d.getMinutes()), tt: H < 12 ? 'AM' : 'PM',
            zzz: (o < 0 ? '-' : '+') + pad(Math.floor(a / 60)) + ':' + pad(a % 60) };
        return String(f).replace(/hh|mm|tt|zzz/g, function (t) { return v[t]; });
    }
};

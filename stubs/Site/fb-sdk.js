// Stand-in for the Facebook JavaScript SDK (connect.facebook.net/en_US/all.js), served by stubs/Site
// with FB_USER filled in: one stand-in user, signed out until FB.login, the sign-in kept across
// reloads in a cookie of the page's site.
(function (user) {
    var subs = {}, cookie = 'fbsr_standin', domain = location.hostname.split('.').slice(-2).join('.');
    function auth() {
        return document.cookie.indexOf(cookie + '=1') < 0 ? null : {
            accessToken: 'standin-token-' + user.id, expiresIn: 3600, signedRequest: 'standin', userID: user.id, name: user.name };
    }
    function status() { var a = auth(); return { status: a ? 'connected' : 'unknown', authResponse: a }; }
    function later(fn, v) { if (typeof fn === 'function') setTimeout(function () { fn(v); }, 0); }
    function fire(name, r) { (subs[name] || []).slice().forEach(function (fn) { later(fn, r); }); }
    window.FB = {
        init: function () { },
        getLoginStatus: function (fn) { later(fn, status()); },
        getAuthResponse: auth,
        login: function (fn) {
            var was = auth();
            document.cookie = cookie + '=1;path=/;max-age=31536000;domain=' + domain;
            var r = status();
            if (!was) { fire('auth.login', r); fire('auth.authResponseChange', r); fire('auth.statusChange', r); }
            later(fn, r);
        },
        // api(path[, method][, params], fn): the user's record for /me or its id, /me/permissions.
        api: function (path) {
            var fn = arguments[arguments.length - 1], p = String(path).replace(/^\/+|\?.*$/g, '').split('/');
            var me = p[0] === 'me' ? auth() != null : p[0] === user.id;
            later(fn, me && p.length === 1 ? JSON.parse(JSON.stringify(user))
                : me && p[1] === 'permissions' ? { data: [{ installed: 1, email: 1, publish_stream: 1, user_groups: 1 }] }
                : { error: { message: 'Unsupported get request.', type: p[0] === 'me' ? 'OAuthException' : 'GraphMethodException', code: p[0] === 'me' ? 2500 : 100 } });
        },
        Event: { subscribe: function (name, fn) { (subs[name] = subs[name] || []).push(fn); } },
        XFBML: { parse: function () { } }
    };
    if (typeof window.fbAsyncInit === 'function') setTimeout(window.fbAsyncInit, 0);
})(FB_USER);

// Stand-in for the Facebook JavaScript SDK (connect.facebook.net/en_US/all.js), served by stubs/Site
// with FB_USER filled in: one stand-in user, signed out until FB.login, the sign-in kept across
// reloads in a cookie of the page's site.
(function (user) {
    var subs = {}, cookie = 'fbsr_standin', domain = location.hostname.split('.').slice(-2).join('.');
    function auth() {
        return document.cookie.indexOf(cookie + '=1') < 0 ? null : {
            accessToken: 'standin-token-' + user.id, expiresIn: 3600, userID: user.id, name: user.name };
    }
    function status() { var a = auth(); return { status: a ? 'connected' : 'unknown', authResponse: a }; }
    function later(fn, v) { setTimeout(function () { fn(v); }, 0); }
    function fire(name, r) { (subs[name] || []).forEach(function (fn) { later(fn, r); }); }
    window.FB = {
        init: function () { },
        getLoginStatus: function (fn) { later(fn, status()); },
        getAuthResponse: auth,
        login: function (fn) {
            var was = auth();
            document.cookie = cookie + '=1;path=/;max-age=31536000;domain=' + domain;
            var r = status();
            if (!was) { fire('auth.login', r); fire('auth.authResponseChange', r); }
            later(fn, r);
        },
        // api('/me/permissions', fn): the signed-in user's permissions, else an error.
        api: function (path, fn) {
            later(fn, path === '/me/permissions' && auth() ? { data: [{ email: 1, publish_stream: 1, user_groups: 1 }] }
                : { error: { message: 'An active access token must be used.', type: 'OAuthException' } });
        },
        Event: { subscribe: function (name, fn) { (subs[name] = subs[name] || []).push(fn); } },
        XFBML: { parse: function () { } }
    };
    if (typeof window.fbAsyncInit === 'function') setTimeout(window.fbAsyncInit, 0);
})(FB_USER);

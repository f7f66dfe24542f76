/*
 * The desktop opening splash: show(logo, { startedAt, theme, logoOnly }) covers the page with the
 * DravaZo logo, centred on a background that follows the theme ("Dark", "Light" or "System"), with
 * a caption unless logoOnly is set. ready() resolves once the logo has been decoded. A page served
 * by the desktop proxy carries the logo in window.soupDesktopOpeningLogo and shows it at once.
 */
window.soupDesktopSplash = (function () {
    var loaded = Promise.resolve();
    function show(logo, options) {
        options = options || {};
        var dark = options.theme === 'Dark' || (options.theme !== 'Light' &&
            window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches);
        var splash = document.getElementById('soup-desktop-splash') || document.createElement('div');
        splash.id = 'soup-desktop-splash';
        splash.style.cssText = 'position:fixed;inset:0;display:flex;flex-direction:column;align-items:center;' +
            'justify-content:center;font:16px sans-serif;background:' + (dark ? '#1e1e1e;color:#eee' : '#fff;color:#333');
        var image = new Image();
        image.alt = 'DravaZo';
        image.style.cssText = 'width:160px;height:160px';
        loaded = new Promise(function (resolve) { image.onload = image.onerror = function () { resolve(); }; });
        image.src = logo;
        splash.replaceChildren(image);
        if (!options.logoOnly) splash.appendChild(document.createElement('p')).textContent = 'DravaZo';
        (document.body || document.documentElement).appendChild(splash);
        return loaded;
    }
    return { show: show, ready: function () { return loaded; } };
})();
if (window.soupDesktopOpeningLogo) window.soupDesktopSplash.show(window.soupDesktopOpeningLogo);

using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms.Handler;
using CefSharp.WinForms.Host;
using eldeDor.App;
using eldeDor.Ui;

namespace eldeDor.Browser.Handlers;

// One of these per tab, built with the tab that owns it. When a popup is created, it is handed
// to the owner's host to adopt, and the handler waits until the host has done so. When a popup
// closes, the host of the tab it belongs to is told to close it. If no such tab is found, the
// owner's host is told instead.
internal static class AppLifeSpanHandler
{
    internal static ILifeSpanHandler Create(BrowserTab owner)
    {
        return new PopupHostLifeSpanHandler(control =>
            {
                App.Diagnostics.Step("popup: destroyed");
                // A popup that has no tab of its own is closed by the owner's host.
                var host = BrowserTab.ForPopup(control)?.Host ?? owner.Host;
                host?.Post(() => host.ClosePopup(control));
            })
            .OnPopupCreated((control, targetUrl) =>
            {
                App.Diagnostics.Step("popup: created " + targetUrl);
                // Send waits for the host, so the popup is adopted before CEF goes on with it.
                owner.Host?.Send(() => owner.Host?.AdoptPopup(control, targetUrl, owner));
                App.Diagnostics.Step("popup: adopted");
            });
    }

    // A browser that is no popup closes through the base. Closing a popup is instead reported
    // to the host, once per control.
    private sealed class PopupHostLifeSpanHandler : LifeSpanHandler
    {
        private readonly Action<ChromiumHostControl> _closing;
        private readonly ConditionalWeakTable<ChromiumHostControl, object> _reported = new();

        internal PopupHostLifeSpanHandler(Action<ChromiumHostControl> closing) : base()
        {
            _closing = closing;
        }

        protected override bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            if (!browser.IsPopup) return base.DoClose(chromiumWebBrowser, browser);

            var control = ChromiumHostControl.FromBrowser(browser);
            // Without a control there is nothing to close, so CEF closes the browser itself.
            if (control == null) return false;

            // The weak table holds no control alive and lets each control be reported once,
            // however often close is asked.
            if (!control.IsDisposed && _reported.TryAdd(control, control))
                _closing(control);
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using CefSharp;
using CefSharp.Handler;

namespace eldeDor.Headless
{
    // Every CefSharp handler the faceless host installs. They are deliberately
    // separate classes -- one concern each -- and every one of them hands control
    // back to `Instance`.
    //
    // An exception thrown from a handler would unwind back into CEF and abort the
    // callback the browser is waiting on. So every body that could throw is wrapped,
    // and where CEF expects the callback answered (`IJsDialogCallback`, ...) the answer
    // is given even on failure.

    internal sealed class HostLifeSpanHandler : LifeSpanHandler
    {
        private readonly Instance _owner;

        internal HostLifeSpanHandler(Instance owner) => _owner = owner;

        protected override bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, string targetUrl, string targetFrameName,
            WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings,
            ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // No popup windows: a page demanding one is not something this host serves.
            // Returning `null` for `newBrowser` with `true` declines it cleanly.
            newBrowser = null;
            // Returning true cancels the popup, so no second browser is ever created.
            return true;
        }

        protected override void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // The main browser only. A popup, were one created, must never be
            // mistaken for the browser the rest of this host leads.
            if (browser.IsPopup) return;
            // The owner is told about the main browser once it exists. A failure there is
            // swallowed so it never unwinds into CEF.
            try { _owner.NoteCreated(browser); } catch { }
        }

        protected override bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // No window owns this browser, so there is nothing to veto a close on.
            // Returning false lets CEF tear it down normally.
            return false;
        }

        protected override void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            if (browser.IsPopup) return;
            // Only the main browser's close is reported, matching the popup filter in
            // `OnAfterCreated`.
            try { _owner.NoteBrowserClosed(); } catch { }
        }
    }

    internal sealed class HostRequestHandler : RequestHandler
    {
        private readonly Instance _owner;

        internal HostRequestHandler(Instance owner) => _owner = owner;

        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            try
            {
                // Only the main frame is this host's page. What a nested frame loads is the
                // page's own business and not something the browser is being asked for.
                if (!frame.IsMain) return false;

                // `HostUrls.IsAllowed` is the egress gate.
                string url = request.Url;
                // An allowed URL returns false, which lets CEF carry on with the navigation;
                // everything after this point refuses the load unless it is a Chromium error page.
                if (HostUrls.IsAllowed(url)) return false;

                // `chrome-error:` pages are synthesised by Chromium around a failed load;
                // cancelling them gates nothing the page asked for.
                if (url.StartsWith("chrome-error:", StringComparison.OrdinalIgnoreCase)) return false;

                return true; // cancel: the navigation simply never happens
            }
            catch
            {
                // Any exception while reading the frame or URL cancels the navigation, so an
                // unexpected value can never slip a load through the allowed-address gate.
                return true; // fail closed on an unexpected value
            }
        }

        protected override bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            // `window.open`/popups/new-tab requests. There is no second tab to open a URL
            // in, so it is cancelled outright rather than routed anywhere else.
            return true;
        }

        protected override bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser,
            CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            // No certificate error is accepted. Returning false tells CEF to cancel the
            // request. The `IRequestCallback` CefSharp hands over is an unmanaged
            // reference that is released here.
            try { callback?.Dispose(); } catch { }
            // The callback has already been disposed above, so it is never used to continue.
            // Returning false cancels the request.
            return false;
        }

        protected override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser,
            IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
        {
            // A crashed renderer leaves whatever it last composited. Reporting it as
            // crashed stops that stale picture being read as a page that is still working.
            try { _owner.NoteCrashed(); } catch { }
        }
    }

    internal sealed class HostDisplayHandler : DisplayHandler
    {
        private readonly Instance _owner;

        internal HostDisplayHandler(Instance owner) => _owner = owner;

        protected override void OnAddressChanged(IWebBrowser chromiumWebBrowser,
            AddressChangedEventArgs addressChangedArgs)
        {
            try { _owner.NoteAddress(addressChangedArgs.Address); } catch { }
        }

        protected override void OnTitleChanged(IWebBrowser chromiumWebBrowser,
            TitleChangedEventArgs titleChangedArgs)
        {
            try { _owner.NoteTitle(titleChangedArgs.Title); } catch { }
        }

        protected override bool OnConsoleMessage(IWebBrowser chromiumWebBrowser,
            ConsoleMessageEventArgs consoleMessageArgs)
        {
            // The page's console output is recorded by the owner; returning `true`
            // keeps CEF from writing the message out itself.
            try
            {
                // The message and source fall back to empty strings, so the owner never receives
                // null for them.
                _owner.NoteConsole(
                    Instance.LevelOf(consoleMessageArgs.Level),
                    consoleMessageArgs.Message ?? string.Empty,
                    consoleMessageArgs.Source ?? string.Empty,
                    consoleMessageArgs.Line);
            }
            catch { }
            // True is returned even if recording the message failed, so CEF still does not log it
            // itself.
            return true;
        }
    }

    internal sealed class HostLoadHandler : LoadHandler
    {
        private readonly Instance _owner;

        internal HostLoadHandler(Instance owner) => _owner = owner;

        protected override void OnFrameLoadStart(IWebBrowser chromiumWebBrowser,
            FrameLoadStartEventArgs frameLoadStartArgs)
        {
            try
            {
                // Sub-frame loads are ignored so that an iframe finishing does not report the page
                // as loaded while the main document is still loading.
                if (frameLoadStartArgs.Frame.IsMain) _owner.NoteLoadStart();
            }
            catch { }
        }

        protected override void OnFrameLoadEnd(IWebBrowser chromiumWebBrowser,
            FrameLoadEndEventArgs frameLoadEndArgs)
        {
            try
            {
                if (frameLoadEndArgs.Frame.IsMain) _owner.NoteLoadEnd();
            }
            catch { }
        }

        protected override void OnLoadingStateChange(IWebBrowser chromiumWebBrowser,
            LoadingStateChangedEventArgs loadingStateChangedArgs)
        {
            try
            {
                // Whole-browser loading state feeds the same start notification as a main-frame
                // load start, so the owner can be told a load has begun more than once and has to
                // tolerate that. Only the finished state is reported as `NoteLoadingDone`.
                if (loadingStateChangedArgs.IsLoading) _owner.NoteLoadStart();
                else _owner.NoteLoadingDone();
            }
            catch { }
        }
    }

    internal sealed class HostDownloadHandler : DownloadHandler
    {
        protected override bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser,
            string url, string requestMethod)
        {
            // No caller asked for a download; none is allowed.
            return false;
        }

        protected override bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser,
            DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            // `CanDownload` already refuses downloads above; this additionally releases
            // the unmanaged callback. `Dispose` is the one call that downloads nothing.
            try { callback?.Dispose(); } catch { }
            // Returning true reports the download as handled, so CEF shows no save dialog of its
            // own for it.
            return true;
        }

        protected override void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser,
            DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            try
            {
                using (callback)
                {
                    // The download is cancelled only while it is still in progress; once it has
                    // finished or been cancelled there is nothing left to stop, and `using` still
                    // releases the callback either way.
                    if (callback != null && !callback.IsDisposed && downloadItem != null
                        && downloadItem.IsInProgress)
                        callback.Cancel();
                }
            }
            catch { }
        }
    }

    internal sealed class HostPermissionHandler : PermissionHandler
    {
        protected override bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser,
            IBrowser browser, ulong promptId, string requestingOrigin,
            PermissionRequestType requestedPermissions, IPermissionPromptCallback callback)
        {
            // A prompt here has nobody to put it in front of, and "denied" is the safe
            // answer for every request type (camera, mic, notifications, ...).
            try
            {
                using (callback)
                {
                    // Deny is given for every requested permission type at once; `using` releases
                    // the callback even if `Continue` throws.
                    callback?.Continue(PermissionRequestResult.Deny);
                }
            }
            catch { }
            // Returning true means the prompt is handled here, so CEF never puts up its own
            // prompt.
            return true;
        }

        protected override bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser,
            IBrowser browser, IFrame frame, string requestingOrigin,
            MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback)
        {
            try
            {
                using (callback)
                {
                    // Cancel refuses every requested media type; returning true tells CEF that the
                    // request has been answered here.
                    callback?.Cancel();
                }
            }
            catch { }
            return true;
        }
    }

    internal sealed class HostJsDialogHandler : JsDialogHandler
    {
        private readonly Instance _owner;

        internal HostJsDialogHandler(Instance owner) => _owner = owner;

        protected override bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser,
            string originUrl, CefJsDialogType dialogType, string messageText,
            string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            // Any dialog type other than alert or confirm is labelled as a prompt, so the console
            // record always carries one of three names.
            string name = dialogType switch
            {
                CefJsDialogType.Alert => "alert()",
                CefJsDialogType.Confirm => "confirm()",
                _ => "prompt()",
            };
            try
            {
                using (callback)
                {
                    if (callback != null && !callback.IsDisposed)
                    {
                        // An alert is acknowledged; a confirm is declined and a prompt
                        // returns nothing, so the page observes the safe branch of a
                        // question no human was ever here to answer.
                        if (dialogType == CefJsDialogType.Alert) callback.Continue(true);
                        else callback.Continue(false, string.Empty);
                    }
                }
            }
            catch { }
            // The dialog is recorded outside the try block, so the automatic answer is noted even
            // when answering the callback threw. `Record` has its own catch.
            Record(name, messageText, originUrl);
            return true;
        }

        protected override bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser,
            IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback)
        {
            // Always allow the navigation to go through: a dialog the browser waits on
            // cannot leave the old page.
            try
            {
                using (callback)
                {
                    // Continuing with true leaves the old page; answering false would keep the
                    // browser on the page that asked.
                    if (callback != null && !callback.IsDisposed) callback.Continue(true);
                }
            }
            catch { }
            Record("beforeunload", messageText, null);
            return true;
        }

        private void Record(string name, string message, string source)
        {
            // Notes the automatic answer in the console record, so the answer a caller
            // got is never silently different from the message.
            try { _owner.NoteConsole("warning", $"{name} answered automatically: {message ?? string.Empty}",
                source ?? _owner.Url, 0); }
            catch { }
        }
    }

    internal sealed class HostDialogHandler : DialogHandler
    {
        protected override bool OnFileDialog(IWebBrowser chromiumWebBrowser, IBrowser browser,
            CefFileDialogMode mode, string title, string defaultFilePath,
            IReadOnlyCollection<string> acceptFilters, IReadOnlyCollection<string> acceptExtensions,
            IReadOnlyCollection<string> acceptDescriptions, IFileDialogCallback callback)
        {
            // `<input type=file>` inside the page. No native file picker is allowed to
            // appear; cancelling is the only safe answer.
            try
            {
                using (callback)
                {
                    // Calling Cancel closes the picker with no file selected, so the page's input
                    // stays empty.
                    if (callback != null && !callback.IsDisposed) callback.Cancel();
                }
            }
            catch { }
            // Returning true stops CEF from opening its own native file picker.
            return true;
        }
    }
}

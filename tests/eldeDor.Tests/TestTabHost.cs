using eldeDor.Browser;
using eldeDor.Ui;
using CefSharp.WinForms.Host;

namespace eldeDor.Tests;

/// <summary>A window stand-in for tabs under test: it runs what the tab posts at once and notes what it was asked.</summary>
internal sealed class TestTabHost : ITabHost
{
    internal readonly List<string> Asked = [];
    internal Func<LocationChoice> LocationAnswer = () => LocationChoice.Once;

    public bool Post(Action action) { action(); return true; }
    public void Send(Action action) => action();
    public void OpenInNewTab(string url, bool foreground, BrowserTab? opener = null) => Asked.Add($"tab {url} {foreground}");
    public void OpenInNewWindow(string url) => Asked.Add("window " + url);
    public void AdoptPopup(ChromiumHostControl popup, string url, BrowserTab opener) => Asked.Add("popup " + url);
    public void ClosePopup(ChromiumHostControl popup) { }
    public void AskLocation(BrowserTab tab, ulong promptId, string origin, Action<LocationChoice> answer) { Asked.Add("location " + origin); answer(LocationAnswer()); }
    public void CancelLocation(BrowserTab tab, ulong promptId) { }
    public void AskCertificate(BrowserTab tab, string url) => Asked.Add("certificate " + url);
    public void AskAppLink(BrowserTab tab, string url, string asker) => Asked.Add("app " + url);
    /// <summary>Save-as answers with the suggested name in the test profile's folder.</summary>
    public bool AskSaveAs(string suggestedPath, Action<string> answer)
    {
        answer(Path.Combine(TestProfile.Root, Path.GetFileName(suggestedPath)));
        return true;
    }
    public void RunShortcut(ShortcutAction action) => Asked.Add("shortcut " + action);
    public bool IsFullScreen => false;
    public void PageFullScreen(BrowserTab tab, bool fullscreen) => Asked.Add("fullscreen " + fullscreen);
    public void OnTabChanged(BrowserTab tab) { }

    /// <summary>Navigates the tab and waits until the stand-in browser has shown the page.</summary>
    internal static string Show(BrowserTab tab, string typed)
    {
        tab.Control.Text = "\0";
        Assert.True(tab.Navigate(typed));
        TestProfile.WaitFor(() => tab.Control.Text != "\0" && !tab.IsLoading);
        return tab.Control.Text;
    }
}

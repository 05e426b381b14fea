using eldeDor.App;

namespace eldeDor.Ui;

/// <summary>
/// One tab being dragged: along its own strip it reorders; over another window's strip of the
/// same privacy it moves there; let go anywhere else it tears out into a window of its own. A
/// window whose last tab leaves closes.
/// </summary>
internal sealed class TabDrag
{
    /// <summary>How far above and below a strip a pointer still counts as over it.</summary>
    private const int Slack = 24;

    private readonly BrowserTab _tab;
    private readonly Point _grab;
    private MainWindow _window;

    private TabDrag(MainWindow source, BrowserTab tab, Point grab)
    {
        _window = source;
        _tab = tab;
        _grab = grab;
    }

    internal static TabDrag? Current { get; private set; }

    /// <param name="grab">Where in the tab the pointer took hold of it.</param>
    internal static void Begin(MainWindow source, BrowserTab tab, Point grab) => Current = new TabDrag(source, tab, grab);

    internal void Update()
    {
        var at = Cursor.Position;
        if (_window.TabRowContains(at, Dpi.Px(_window, Slack)))
        {
            _window.DragTabTo(_tab, at);
            return;
        }
        if (TargetAt(at) is { } target) MoveTo(target, target.InsertionSlotAt(at));
    }

    internal void End()
    {
        Current = null;
        var at = Cursor.Position;
        if (_window.TabRowContains(at, Dpi.Px(_window, Slack))) return;
        if (TargetAt(at) is { } target) { MoveTo(target, target.InsertionSlotAt(at)); return; }
        // Torn out: a window of its own, put where the tab was let go. A window with only this tab
        // simply stays where it is.
        if (_window.TabCount <= 1) return;
        var source = _window;
        source.DetachTab(_tab);
        var window = new MainWindow(adopt: _tab, isPrivate: _tab.IsPrivate);
        var frame = source.RestoreFrame;
        window.StartPosition = FormStartPosition.Manual;
        window.Bounds = new Rectangle(at.X - _grab.X, at.Y - _grab.Y, frame.Width, frame.Height);
        if (BrowserAppContext.Current is { } app) app.Show(window);
        else window.Show();
    }

    /// <summary>Another window's strip under the pointer that may take this tab: only one of the same privacy.</summary>
    internal MainWindow? TargetAt(Point screen) =>
        BrowserAppContext.Current?.Windows.FirstOrDefault(w => !ReferenceEquals(w, _window)
            && w.IsPrivate == _tab.IsPrivate && w.TabRowContains(screen, Dpi.Px(w, Slack)));

    private void MoveTo(MainWindow target, int slot)
    {
        var source = _window;
        source.DetachTab(_tab);
        target.AttachTab(_tab, slot);
        _window = target;
        target.Activate();
        if (source.TabCount == 0) source.Close();
    }
}

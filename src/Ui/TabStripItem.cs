/*
 * Holds a tab's title, loading flag and optional site, plus event data for drag and menu events,
 * each carrying an index and a point.
 */
using System;
using System.Drawing;

namespace eldeDor.Ui;

internal sealed class TabStripItem {

    /// <summary>
    /// Each new item gets its starting title from App.Locale.T.
    /// </summary>
    public string Title { get; set; } = App.Locale.T("New Tab");

    public bool IsLoading { get; set; }

    public string? Site { get; set; }
}

internal sealed class TabDragEventArgs : EventArgs {

    internal TabDragEventArgs(int index, Point grab) {
        Index = index;
        Grab = grab;
    }

    internal int Index { get; }

    internal Point Grab { get; }
}

internal sealed class TabMenuEventArgs : EventArgs {

    internal TabMenuEventArgs(int index, Point location) {
        Index = index;
        Location = location;
    }

    internal int Index { get; }

    internal Point Location { get; }
}

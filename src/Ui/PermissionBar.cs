using eldeDor.Browser;

namespace eldeDor.Ui;

/// <summary>Asks whether a site may know the location: this time, always, or never. Closing it dismisses the question.</summary>
internal sealed class PermissionBar : QuestionBar
{
    internal PermissionBar()
        : base(() => App.Locale.T("Location request"))
    {
        // Docked right, so the last added stands leftmost: Allow once, Always allow, Never, ✕.
        AddAnswer(() => "✕", 32, () => Answer(LocationChoice.Dismissed));
        AddAnswer(() => App.Locale.T("Never"), 84, () => Answer(LocationChoice.Never));
        AddAnswer(() => App.Locale.T("Always"), 84, () => Answer(LocationChoice.Always));
        AddAnswer(() => App.Locale.T("This time"), 96, () => Answer(LocationChoice.Once));
    }

    internal event Action<LocationChoice>? Answered;

    internal void Ask(string origin) =>
        ShowQuestion(() => App.Locale.T("{site} wants to know your location", ("site", UrlHelper.HostLabel(origin))));

    private void Answer(LocationChoice choice)
    {
        Hide();
        Answered?.Invoke(choice);
    }
}

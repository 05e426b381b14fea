/*
 * Shows a bar that asks whether a page may open an outside program and reports the choice through
 * Answered: true for Open, false for Cancel.
 */
namespace eldeDor.Ui
{
    internal sealed record AppLinkQuestion(string Url, string App, string? Asker, string Page);

    internal sealed class AppLinkBar : QuestionBar
    {
        internal AppLinkBar()
            : base(() => App.Locale.T("Open in another program"))
        {
            AddAnswer(() => App.Locale.T("Open"), 84, () => Answered?.Invoke(true));
            AddAnswer(() => App.Locale.T("Cancel"), 84, () => Answered?.Invoke(false));
        }

        internal event Action<bool>? Answered;

        internal void Ask(AppLinkQuestion question)
        {
            // The wording depends on whether Asker is set, and only Asker and App appear in it;
            // the text is handed over as a function rather than a finished string.
            ShowQuestion(() => question.Asker is { } site
                ? App.Locale.T("{site} wants to open {app}", ("site", site), ("app", question.App))
                : App.Locale.T("This page wants to open {app}", ("app", question.App)));
        }
    }
}

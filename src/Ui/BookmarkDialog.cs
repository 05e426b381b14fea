using System.Runtime.Versioning;

namespace eldeDor.Ui
{
    /// <summary>
    /// Carries the chosen outcome together with the dialog's field values.
    /// </summary>
    internal readonly record struct BookmarkAnswer(BookmarkOutcome Outcome, string Title, string Url, string FolderId);
}

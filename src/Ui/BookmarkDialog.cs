/*
 * Builds a modal form on each call, fills its folder list from the bookmark store, and returns the
 * trimmed field values together with how the dialog ended. Ask starts in the last-used folder and
 * offers no Remove. Edit starts in the given parent folder and adds a Remove button, which deletes
 * the bookmark from the store before closing. Save closes the form only when the trimmed address
 * passes UrlHelper.IsBookmarkable; otherwise it shows an error and leaves the form open. The
 * fields are read after ShowDialog returns whatever the outcome, so callers check Outcome before
 * using them.
 */
using eldeDor.Browser;
using eldeDor.Storage;

namespace eldeDor.Ui
{
    /// <summary>
    /// Title and Url arrive trimmed; FolderId falls back to BookmarkStore.RootId when no listed
    /// folder is selected.
    /// </summary>
    internal readonly record struct BookmarkAnswer(BookmarkOutcome Outcome, string Title, string Url, string FolderId);

    /// <summary>Keeps or edits one bookmark: its title, its address and the folder it is filed in.</summary>
    internal static class BookmarkDialog
    {
        internal static BookmarkAnswer Ask(MainWindow owner, string title, string url) =>
            Show(owner, App.Locale.T("Add bookmark"), title, url, BookmarkStore.LastFolderId, editing: null);

        /// <summary>Edit's Remove takes the bookmark out itself; the caller only acts on Saved.</summary>
        internal static BookmarkAnswer Edit(MainWindow owner, BookmarkNode node, string parentId) =>
            Show(owner, App.Locale.T("Edit bookmark"), node.Title, node.Url, parentId, editing: node.Id);

        /// <summary>
        /// editing holds the id that Remove deletes; null means add mode, so no Remove button is
        /// created.
        /// </summary>
        private static BookmarkAnswer Show(IWin32Window owner, string heading, string title, string url, string folderId, string? editing)
        {
            using var form = new Form
            {
                Text = heading, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, BackColor = Brand.Surface, ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 9.5f), ClientSize = new Size(420, 200),
            };
            // The title is capped at the store's maximum length as the user types; the address box
            // has no length cap here.
            var titleBox = new TextBox { Text = title, MaxLength = BookmarkStore.MaxTitleLength, AccessibleName = App.Locale.T("Title") };
            var urlBox = new TextBox { Text = url, AccessibleName = App.Locale.T("Address") };
            var folders = BookmarkStore.Folders();
            var folderBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = App.Locale.T("Folder") };
            foreach (var folder in folders) folderBox.Items.Add(folder.Path);
            // FindIndex gives -1 when folderId is not in the list, and Math.Max turns that into 0,
            // so the first folder is preselected.
            folderBox.SelectedIndex = Math.Max(0, folders.FindIndex(f => f.Id == folderId));
            var error = new Label { ForeColor = Color.FromArgb(224, 82, 82), AutoSize = false };

            var rows = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 4, Height = 130, Padding = new Padding(10) };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The two-column table fills row by row, a label followed by its field, which leaves
            // the fourth row for the error label spanning both columns.
            foreach (var (label, field) in new (string, Control)[] { (App.Locale.T("Title"), titleBox), (App.Locale.T("Address"), urlBox), (App.Locale.T("Folder"), folderBox) })
            {
                rows.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                field.Dock = DockStyle.Fill;
                rows.Controls.Add(field);
            }
            rows.Controls.Add(error);
            rows.SetColumnSpan(error, 2);
            error.Dock = DockStyle.Fill;

            // Only Save and Remove change this, so closing with the title-bar button or Esc
            // reports Cancelled.
            var outcome = BookmarkOutcome.Cancelled;
            // Right-to-left flow puts the first-added button, Save, at the right edge, followed by
            // Cancel and then Remove.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(6) };
            Button Add(string text, Action click)
            {
                var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Theme.Text };
                button.Click += (_, _) => click();
                buttons.Controls.Add(button);
                return button;
            }
            // As the AcceptButton, Enter runs this same check, so an invalid address cannot be
            // submitted by keyboard either.
            form.AcceptButton = Add(App.Locale.T("Save"), () =>
            {
                // The check uses the trimmed text, the same value that is returned.
                if (!UrlHelper.IsBookmarkable(urlBox.Text.Trim())) { error.Text = App.Locale.T("This address cannot be bookmarked."); return; }
                outcome = BookmarkOutcome.Saved;
                form.Close();
            });
            // As the CancelButton, Esc closes the form with the outcome still Cancelled.
            form.CancelButton = Add(App.Locale.T("Cancel"), form.Close);
            if (editing is not null)
                Add(App.Locale.T("Remove"), () =>
                {
                    BookmarkStore.Remove(editing);
                    outcome = BookmarkOutcome.Removed;
                    form.Close();
                });
            form.Controls.Add(rows);
            form.Controls.Add(buttons);
            form.ShowDialog(owner);
            // The range check covers a selection of -1 or past the list, falling back to the root
            // folder.
            var chosen = folderBox.SelectedIndex >= 0 && folderBox.SelectedIndex < folders.Count ? folders[folderBox.SelectedIndex].Id : BookmarkStore.RootId;
            // The boxes are still readable here because the form is disposed only when the using
            // scope ends after this return value is built.
            return new BookmarkAnswer(outcome, titleBox.Text.Trim(), urlBox.Text.Trim(), chosen);
        }
    }
}

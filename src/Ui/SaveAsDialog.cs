namespace eldeDor.Ui;

/// <summary>Where to save a download.</summary>
internal static class SaveAsDialog
{
    /// <summary>The chosen path, or null when the dialog is cancelled.</summary>
    internal static string? Ask(MainWindow owner, string suggestedPath)
    {
        using var dialog = new SaveFileDialog
        {
            FileName = Path.GetFileName(suggestedPath),
            InitialDirectory = Path.GetDirectoryName(suggestedPath),
            OverwritePrompt = true,
            Title = App.Locale.T("Save as"),
        };
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    }
}

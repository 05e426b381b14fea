namespace eldeDor.Storage;

internal sealed partial class Vault
{
	/// <summary>
	/// Writes the vault if something changed. The save runs inside the lock because _data is live.
	/// A read-only vault writes nothing.
	/// </summary>
	private void Flush()
	{
		lock (_gate)
		{
			if (!_dirty || ReadOnly)
				return;
			_dirty = false;
			_flushTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			// Anything thrown here would leave the timer callback and end the process; a failed
			// write stays dirty for the next attempt instead.
			try { ProtectedJsonFile.Save(App.AppInfo.VaultPath, _data); }
			catch (Exception ex)
			{
				_dirty = true;
				App.Diagnostics.Step("Vault not saved: " + ex.Message);
			}
		}
	}

	/// <summary>
	/// Carries the flat window keys of the older format over into one <see cref="WindowSession"/>,
	/// unless windows were already saved in the new form. The legacy history is left for HistoryStore.
	/// </summary>
	private void MigrateLegacyWindow()
	{
		var d = _data;
		if (d.LegacyLastLocation is null && d.LegacyWinX is null && d.LegacyWinY is null
			&& d.LegacyWinW is null && d.LegacyWinH is null && d.LegacyWindowState is null)
			return;
		if (d.Windows.Count == 0)
		{
			var session = new WindowSession
			{
				X = d.LegacyWinX, Y = d.LegacyWinY, W = d.LegacyWinW, H = d.LegacyWinH,
				State = d.LegacyWindowState ?? FormWindowState.Normal,
			};
			if (!string.IsNullOrWhiteSpace(d.LegacyLastLocation))
				session.Tabs.Add(d.LegacyLastLocation!);
			d.Windows.Add(session);
		}
		d.LegacyLastLocation = null;
		d.LegacyWinX = d.LegacyWinY = d.LegacyWinW = d.LegacyWinH = null;
		d.LegacyWindowState = null;
		_dirty = true;
	}
}

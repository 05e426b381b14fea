using System.Text.Json;
using System.Text.Json.Serialization;

namespace eldeDor.Storage;

/// <summary>
/// A saved browsing session: the window's size/position and the addresses of
/// its tabs. Restored on startup so nothing has to be reopened by hand.
/// </summary>
internal sealed class WindowSession
{
	/// <summary>
	/// Tab addresses in tab order; ActiveTab is an index into this list.
	/// </summary>
	public List<string> Tabs { get; set; } = [];
	/// <summary>Index of the tab that was in front.</summary>
	public int ActiveTab { get; set; }
	/// <summary>
	/// Nullable, so a position never recorded stays distinct from 0, which is a valid screen
	/// coordinate.
	/// </summary>
	public int? X { get; set; }
	public int? Y { get; set; }
	public int? W { get; set; }
	public int? H { get; set; }
	public FormWindowState State { get; set; } = FormWindowState.Normal;
}

/// <summary>
/// Everything eldedor keeps on the user's behalf, in one plain JSON file:
/// the session, the settings, the zoom level, the history, and the
/// update-check book-keeping.
/// Read and written by <see cref="Vault"/>; never by the rest of the app
/// directly, so there is exactly one place that knows about the format - and
/// exactly one lock around it.
/// </summary>
internal sealed class VaultData
{
	/// <summary>
	/// Version of the typed settings, so defaults added later reach people who
	/// already have a vault. Version 1 introduces the eldedor://about homepage.
	/// </summary>
	public int SettingsVersion { get; set; }

	/// <summary>Settings live under "Settings" so a future version of eldedor can add top-level keys without breaking this one.</summary>
	public AppSettings Settings { get; set; } = new();

	public double CurrentZoomLevel { get; set; }

	/// <summary>
	/// When the Updates tab has last looked for a new version.
	/// </summary>
	public DateTime? LastUpdateCheckUtc { get; set; }

	/// <summary>
	/// A version the updater was last asked to install.
	/// </summary>
	public string? UpdateApplyAttempted { get; set; }

	/// <summary>
	/// A version the updater was asked to install and did not.
	/// </summary>
	public string? UpdateApplyFailed { get; set; }

	/// <summary>
	/// The browser window as it stood when it was last closed - one entry per
	/// window, so opening a second window does not lose the first one's.
	/// Stored under "Windows"; the flat keys below are the older format, read
	/// only to carry an existing vault over.
	/// </summary>
	public List<WindowSession> Windows { get; set; } = [];

	/// <summary>The Allow/Deny decision for location access, by origin.</summary>
	public Dictionary<string, bool> LocationSites { get; set; } = [];

	/// <summary>The sites pinned to the dashboard, in the order they were added.</summary>
	public List<DashboardPin> DashboardPins { get; set; } = [];

	/// <summary>The sites removed from the dashboard, oldest first.</summary>
	public List<string> DashboardIgnored { get; set; } = [];

	/// <summary>
	/// These keep the older JSON names, so a vault from before the move to "Windows" still
	/// deserializes into the same object.
	/// </summary>
	[JsonPropertyName("LastLocation")]
	public string? LegacyLastLocation { get; set; }

	[JsonPropertyName("History")]
	public List<string>? LegacyHistory { get; set; }

	/// <summary>
	/// The flat window keys of the older format. They are read only so an existing vault can be
	/// carried over.
	/// </summary>
	[JsonPropertyName("WinX")] public int? LegacyWinX { get; set; }
	[JsonPropertyName("WinY")] public int? LegacyWinY { get; set; }
	[JsonPropertyName("WinW")] public int? LegacyWinW { get; set; }
	[JsonPropertyName("WinH")] public int? LegacyWinH { get; set; }
	[JsonPropertyName("WindowState")] public FormWindowState? LegacyWindowState { get; set; }
}

/// <summary>
/// The one place every service keeps its state, in one file under the writable
/// roots above - the session, the settings, the zoom level, the history and the
/// update-check book-keeping - rather than in files of its own. A service that
/// read and wrote its own file last wrote the whole file back, so whichever
/// service saved last took every other service's changes with it.
///
/// Every read and write takes one lock, and a change is written out after a
/// short quiet period rather than once per use: the history gains an entry on
/// every page load, and remembering a window position fires once per pixel of a
/// drag - each write paying full price for the rest of the file.
/// </summary>
internal sealed partial class Vault
{
	/// <summary>
	/// ExecutionAndPublication runs the constructor once even when several threads ask first.
	/// ReadOnly must be set before this is first read, because the constructor uses it to choose
	/// how to load.
	/// </summary>
	internal static Vault Current => Instance.Value;
	private static readonly Lazy<Vault> Instance = new(() => new Vault(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

	/// <summary>When set, every save is refused: this is a throwaway window backed by a copy taken at startup, and whatever it remembers must not reach the real vault. Holding the lock the same way the real window does is what makes that safe.</summary>
	internal static bool ReadOnly { get; set; }

	/// <summary>
	/// Guards _data and _dirty. Every member below touches either one only inside this lock.
	/// </summary>
	private readonly object _gate = new();
	private readonly VaultData _data;
	private readonly System.Threading.Timer _flushTimer;
	/// <summary>A change has been made since the file was last written. Set and read only under <see cref="_gate"/>.</summary>
	private bool _dirty;

	/// <summary>
	/// Each MarkDirty restarts the countdown. A burst of changes therefore produces one write, 750
	/// ms after the last change.
	/// </summary>
	private const int FlushDelayMs = 750;

	private Vault()
	{
		// In a read-only window the file is loaded through LoadShared, and the one-time backup
		// below is skipped.
		_data = ReadOnly
			? ProtectedJsonFile.LoadShared<VaultData>(App.AppInfo.VaultPath)
			: ProtectedJsonFile.Load<VaultData>(App.AppInfo.VaultPath);
		if (!ReadOnly && (_data.LegacyHistory is { Count: > 0 } || _data.LegacyLastLocation is { Length: > 0 }))
			BackupOnce();
		// The migrations run before the timer exists. A change they make only leaves _dirty set,
		// with nothing scheduled until the next MarkDirty or FlushNow.
		MigrateLegacyWindow();
		MigrateSettings();
		// The timer is created disarmed: both due time and period are Infinite. MarkDirty arms it
		// for a single shot.
		_flushTimer = new System.Threading.Timer(_ => Flush(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
	}

	/// <summary>
	/// Version 1 introduced the eldedor://about page as the new default
	/// homepage. Keep a deliberate choice, but replace the version 0 default so
	/// an existing vault receives the new homepage without changing a manual
	/// address in the field.
	/// </summary>
	private void MigrateSettings()
	{
		var s = _data.Settings;
		// Each step is guarded by the version it belongs to, so it runs once per vault. For
		// example, a version 0 vault with "about:blank" or a blank homepage gets DefaultHomepage,
		// while any other typed address is kept.
		if (_data.SettingsVersion < 1)
		{
			if (string.IsNullOrWhiteSpace(s.Homepage)
				|| s.Homepage.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
				s.Homepage = AppSettings.DefaultHomepage;
		}
		// Vaults from before version 2 have location turned off, whatever they held before.
		if (_data.SettingsVersion < 2)
			s.LocationEnabled = false;
		// This runs on every start, not only on upgrade. A hand-edited -5 becomes 0, and 250000
		// becomes 100000.
		s.MaxHistory = AppSettings.ClampHistory(s.MaxHistory);
		// Only a version change marks the vault dirty. A value changed by the clamp alone is
		// written with the next change.
		if (_data.SettingsVersion != CurrentSettingsVersion)
		{
			_data.SettingsVersion = CurrentSettingsVersion;
			_dirty = true;
		}
	}

	/// <summary>
	/// When a migration step is added, raise this and guard the new step with "&lt; new value".
	/// </summary>
	private const int CurrentSettingsVersion = 2;

	/// <summary>
	/// The first time the merged vault is written, the two older files are still
	/// intact - keep a copy of this one, so a bad merge is recoverable by hand.
	/// Only when there is stored state to lose: on a fresh install there is
	/// nothing here, and a backup would be of a file that was never written.
	/// </summary>
	private static void BackupOnce()
	{
		// The backup is best effort. An IO or access error leaves startup to carry on without it.
		try
		{
			var vault = App.AppInfo.VaultPath;
			// The backup is never overwritten, so the first copy taken is the one kept.
			var backup = vault + ".pre-tabs.bak";
			if (File.Exists(vault) && !File.Exists(backup))
				File.Copy(vault, backup);
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}

	/// <summary>Reads a value. The lock is held only for the read itself, never while the caller uses what it got back.</summary>
	internal T Read<T>(Func<VaultData, T> selector)
	{
		// The selector runs under the lock, but what it returns is not copied here. This is why
		// the list properties below call ToList.
		lock (_gate) { return selector(_data); }
	}

	/// <summary>Changes the vault and schedules a write. The lock is held across the whole change, so two services changing it at once cannot lose each other's share - which is what one shared file each made possible.</summary>
	internal void Update(Action<VaultData> mutate)
	{
		lock (_gate)
		{
			// If mutate throws, MarkDirty is skipped. Whatever it changed before throwing stays in
			// memory without a write being scheduled.
			mutate(_data);
			MarkDirty();
		}
	}

	/// <summary>
	/// This returns the live settings object, not a copy.
	/// </summary>
	internal AppSettings Settings => Read(d => d.Settings);

	/// <summary>Saves the browser window so the next launch can put it back where the user left it.</summary>
	internal void SaveWindowSessions(List<WindowSession> sessions)
	{
		lock (_gate)
		{
			// The list is kept as passed, not copied. The caller should hand over a list it will
			// not change again.
			_data.Windows = sessions;
			MarkDirty();
		}
	}

	/// <summary>The browser windows to reopen, in the order they were last in.</summary>
	internal List<WindowSession> WindowSessions => Read(d => d.Windows.ToList());

	/// <summary>The Allow/Deny decision remembered for an origin, or null when the
	/// user has not been asked there yet.</summary>
	internal bool? LocationDecision(string origin)
	{
		// An empty origin is never stored, and is never looked up.
		if (string.IsNullOrEmpty(origin))
			return null;
		// Origins are matched exactly with the dictionary's default comparer, unlike dashboard
		// sites, which are compared case-insensitively.
		lock (_gate)
			return _data.LocationSites.TryGetValue(origin, out var allowed) ? allowed : null;
	}

	internal void SetLocationDecision(string origin, bool allowed)
	{
		if (string.IsNullOrEmpty(origin))
			return;
		lock (_gate)
		{
			_data.LocationSites[origin] = allowed;
			MarkDirty();
		}
	}

	internal void ForgetLocationDecision(string origin)
	{
		if (string.IsNullOrEmpty(origin))
			return;
		lock (_gate)
		{
			// Removing an origin that was not stored schedules no write.
			if (!_data.LocationSites.Remove(origin))
				return;
			MarkDirty();
		}
	}

	internal void ClearLocationDecisions()
	{
		lock (_gate)
		{
			// An empty list is left as it is, with no write.
			if (_data.LocationSites.Count == 0)
				return;
			_data.LocationSites.Clear();
			MarkDirty();
		}
	}

	internal int LocationSiteCount => Read(d => d.LocationSites.Count);

	/// <summary>The user's chosen dashboard shortcuts, in the order they were added.</summary>
	internal List<DashboardPin> DashboardPins => Read(d => d.DashboardPins.ToList());

	/// <summary>
	/// Every site that was removed from the dashboard, so that it does not come
	/// back as a suggestion.
	/// </summary>
	internal List<string> DashboardIgnored => Read(d => d.DashboardIgnored.ToList());

	/// <summary>Pins a site shown on the dashboard, or updates its address and title if it is pinned already.</summary>
	internal void PinSite(string site, string url, string title)
	{
		// A blank site or address is ignored. The title may be blank.
		if (string.IsNullOrWhiteSpace(site) || string.IsNullOrWhiteSpace(url))
			return;
		lock (_gate)
		{
			var existing = _data.DashboardPins.FirstOrDefault(p => Same(p.Site, site));
			// A pin that already exists is updated in place. It keeps its position and does not
			// count against MaxPins.
			if (existing is not null)
			{
				existing.Url = url;
				existing.Title = title;
			}
			else
			{
				// With 24 pins already, a new site is not added.
				if (_data.DashboardPins.Count >= MaxPins)
					return;
				_data.DashboardPins.Add(new DashboardPin { Site = site, Url = url, Title = title });
			}
			// Pinning supersedes the earlier decision not to show this site; a refused pin leaves it.
			_data.DashboardIgnored.RemoveAll(s => Same(s, site));
			MarkDirty();
		}
	}

	/// <summary>Removes a pinned site from the dashboard.</summary>
	internal void UnpinSite(string site)
	{
		lock (_gate)
		{
			if (_data.DashboardPins.RemoveAll(p => Same(p.Site, site)) > 0)
				MarkDirty();
		}
	}

	/// <summary>
	/// Removes a site - pinned or suggested - and keeps it off the dashboard, so
	/// that removing a suggestion does not bring another one up in its place.
	/// </summary>
	internal void IgnoreSite(string site)
	{
		if (string.IsNullOrWhiteSpace(site))
			return;
		lock (_gate)
		{
			// The pin is removed first, so ignoring a pinned site both unpins it and hides it.
			_data.DashboardPins.RemoveAll(p => Same(p.Site, site));
			if (_data.DashboardIgnored.Any(s => Same(s, site)))
			{
				// It still has to be written: removing the pin above changed the file
				// even though the site was already in the list.
				MarkDirty();
				return;
			}
			_data.DashboardIgnored.Add(site);
			// The oldest entries are dropped from the front. For example, ignoring a 201st site
			// drops the first one ignored.
			while (_data.DashboardIgnored.Count > MaxIgnored)
				_data.DashboardIgnored.RemoveAt(0);
			MarkDirty();
		}
	}

	/// <summary>Forgets every site that was removed from the dashboard, so suggestions can be chosen again.</summary>
	internal void RestoreIgnoredSites()
	{
		lock (_gate)
		{
			if (_data.DashboardIgnored.Count == 0)
				return;
			_data.DashboardIgnored.Clear();
			MarkDirty();
		}
	}

	/// <summary>
	/// Hostnames are case-insensitive.
	/// </summary>
	private static bool Same(string a, string b)
		=> string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	private const int MaxPins = 24;

	private const int MaxIgnored = 200;

	/// <summary>Takes the history an older build kept in its own file and gives it to this one, once. The file is only rewritten when there was something to take, so startup costs nothing in the common case.</summary>
	internal List<string>? TakeLegacyHistory()
	{
		lock (_gate)
		{
			// The legacy list is cleared in memory on every call, so a second call always returns
			// null.
			var legacy = _data.LegacyHistory;
			_data.LegacyHistory = null;
			if (legacy is not { Count: > 0 })
				return null;
			MarkDirty();
			return legacy;
		}
	}

	/// <summary>Writes a pending change out now rather than waiting out the quiet period - used when the window closes, while there is still time.</summary>
	internal void FlushNow() => Flush();

	/// <summary>
	/// The caller must hold _gate. The null check covers calls made during construction, before the
	/// timer exists.
	/// </summary>
	private void MarkDirty()
	{
		_dirty = true;
		_flushTimer?.Change(FlushDelayMs, System.Threading.Timeout.Infinite);
	}
}

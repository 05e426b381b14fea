using System.Runtime.InteropServices;

namespace eldeDor.Ui;

/// <summary>
/// A window without a caption of its own: a frame line round the content and, while the window may still resize, edge
/// handles answered through WM_NCHITTEST.
/// </summary>
/// <remarks>
/// WM_NCCALCSIZE is answered with zero so the client area covers the whole window. While maximized, the padding takes up the
/// sizing frame and padded border the shell would otherwise let overhang the screen.
/// </remarks>
internal class BorderlessForm : Form
{
#region Native frame

	const int WM_NCCALCSIZE = 0x0083, WM_NCHITTEST = 0x0084,
		HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13,
		HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17, SM_CXSIZEFRAME = 32, SM_CYSIZEFRAME = 33,
		SM_CXPADDEDBORDER = 92, DwmWindowCornerPreference = 33, // DWMWA_WINDOW_CORNER_PREFERENCE (W11+, ignored elsewhere)
		DwmCornerRound = 2, DwmCornerSquare = 1;                // DWM_WINDOW_CORNER_PREFERENCE

	/// <summary>Which edges of the window resize or drag it.</summary>
	/// <remarks>None leaves the whole window to the client, with no resize handles and square corners.</remarks>
	protected enum Edges { Sizing, TopMoves, None }

	[DllImport("user32.dll")]  static extern int    GetSystemMetricsForDpi(int index, uint dpi);
	[DllImport("dwmapi.dll")]  static extern int    DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

	/// <summary>How close to an edge the cursor has to be to count as a hit for that side's resize handle.</summary>
	int ResizeGrab => Dpi.Px(this, 6);

	/// <summary>The frame line drawn round the content.</summary>
	int FrameBorder => Dpi.Px(this, 2);

	Edges _edges;

	/// <summary>Which parts of the border-less frame drag or resize the window, decided by the subclass.</summary>
	protected Edges EdgeMode
	{
		get => _edges;
		set
		{
			if (_edges == value) return;
			_edges = value;
			ApplyFramePadding();

			if (IsHandleCreated) ApplyRoundedCorners();
		}
	}

	/// <summary>Whether a client point belongs to the subclass's drag caption (the tab strip, in the one subclass).</summary>
	protected virtual bool IsCaptionAt(Point clientPoint) => false;

	/// <summary>Initialises the window without a border of its own.</summary>
	protected BorderlessForm()
	{
		FormBorderStyle = FormBorderStyle.None;
		ApplyFramePadding();
	}

	/// <inheritdoc />
	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		ApplyRoundedCorners();
	}

	/// <summary>Asks DWM (Windows 11+) for rounded corners while this window may resize, squared off once it cannot.</summary>
	/// <remarks>Older systems lack the attribute or the import, hence the tolerant catch.</remarks>
	void ApplyRoundedCorners()
	{
		// Square corners go with no resizing, rounded ones with a window that can resize.
		int corners = _edges == Edges.None ? DwmCornerSquare : DwmCornerRound;
		try { DwmSetWindowAttribute(Handle, DwmWindowCornerPreference, ref corners, sizeof(int)); }
		catch (DllNotFoundException) { }
		catch (EntryPointNotFoundException) { }
	}

	/// <inheritdoc />
	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		ApplyFramePadding();
	}

	/// <inheritdoc />
	protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
	{
		base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
		ApplyFramePadding();
	}

	/// <inheritdoc />
	protected override bool OnGetDpiScaledSize(int deviceDpiOld, int deviceDpiNew, ref Size desiredSize) => false;

	/// <summary>Sets the padding that keeps the content clear of the frame line, or of the screen edge while maximized.</summary>
	void ApplyFramePadding()
	{
		// A window that can neither resize nor be maximized has no frame line, so the content runs
		// to the window edge.
		if (WindowState is not FormWindowState.Maximized && _edges is Edges.None)
		{
			Padding = Padding.Empty;
			return;
		}

		if (WindowState is FormWindowState.Maximized)
		{
			// A maximized window with no caption overhangs the screen by its sizing frame plus
			// padded border; padding by the same amounts keeps the content on screen.
			// Without user32 (X11) a maximized window does not overhang the screen, so nothing is padded.
			uint dpi = (uint)Dpi.Px(this, 96);
			int padded = 0, x = 0, y = 0;
			try
			{
				padded = GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
				x = GetSystemMetricsForDpi(SM_CXSIZEFRAME, dpi) + padded;
				y = GetSystemMetricsForDpi(SM_CYSIZEFRAME, dpi) + padded;
			}
			catch (DllNotFoundException) { }
			catch (EntryPointNotFoundException) { }
			Padding = new Padding(x, y, x, y);
		}
		else Padding = new Padding(FrameBorder);
	}

	/// <inheritdoc />
	protected override void WndProc(ref Message m)
	{
		switch (m.Msg)
		{
			case WM_NCCALCSIZE:
				// A nonzero wParam asks for the client area; answering zero without calling the
				// default makes the client cover the whole window.
				if (m.WParam != IntPtr.Zero)
				{
					m.Result = IntPtr.Zero; return;
				}
				break;
			case WM_NCHITTEST:
				// The message is answered here and never reaches the default procedure, so only
				// HitTest decides resize and drag regions.
				m.Result = (IntPtr)HitTest(m.LParam); return;
		}
		base.WndProc(ref m);
	}

	/// <summary>Decides which part of the window a screen point falls on.</summary>
	/// <param name="lParam">The screen coordinates out of an NCHITTEST message.</param>
	/// <returns>One of the NCHITTEST constants.</returns>
	int HitTest(IntPtr lParam)
	{
		// The screen coordinates are packed as signed 16-bit values; casting to short keeps
		// negative positions on monitors left of or above the primary one.
		Point s = new((short)(long)lParam, (short)((long)lParam >> 16)), c = PointToClient(s);

		if (_edges is Edges.None) return HTCLIENT;
		// A maximized window offers no resize handles, so only the caption test applies.
		if (WindowState is not FormWindowState.Maximized)
		{
			bool west = c.X <= ResizeGrab, east = c.X >= ClientSize.Width - ResizeGrab, north = c.Y <= ResizeGrab, south = c.Y >= ClientSize.Height - ResizeGrab;

			// Corners are tested before single edges so a point near both resizes diagonally.
			if (north && west) return HTTOPLEFT; if (north && east) return HTTOPRIGHT;
			if (south && west) return HTBOTTOMLEFT; if (south && east) return HTBOTTOMRIGHT;
			// In TopMoves mode the top edge drags the window rather than resizing it, while the
			// top corners still resize.
			if (north && _edges is Edges.TopMoves) return HTCAPTION;
			if (west) return HTLEFT; if (east) return HTRIGHT;
			if (north) return HTTOP; if (south) return HTBOTTOM;
		}
		return IsCaptionAt(c) ? HTCAPTION : HTCLIENT;
	}
#endregion
}

using System.Runtime.InteropServices;

namespace eldeDor.App;

/// <summary>Which Windows virtual desktop a window is on.</summary>
/// <remarks>
/// Windows' own answer, through the COM interface it keeps for it, rather than something worked out from which windows are on
/// screen: a window parked away on another desktop is neither minimised nor visible.
/// 
/// Interfaces only, and created by their CLSID as an instance -- nothing is registered by psy. A failure there is treated as
/// "not parked away": showing the window normally is always the right thing to have failed at.
/// </remarks>
internal static class Workspaces
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint attachTo, bool fAttach);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    private const int SW_RESTORE = 9;

    private static readonly Guid VirtualDesktopManagerClass = new("aa509086-5ca9-4c25-8f95-589d3c07b48a");

    [ComImport, Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IVirtualDesktopManager
    {
        /// <remarks>Returns an HRESULT, so a window that can not be asked about does not throw.</remarks>
        [PreserveSig] int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, out int onCurrentDesktop);
        [PreserveSig] int GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);
        [PreserveSig] int MoveWindowToDesktop(IntPtr topLevelWindow, ref Guid desktopId);
    }

    /// <summary>
    /// Created once, on first use, and shared across threads. A failed creation is kept as null, so
    /// it is not tried again.
    /// </summary>
    private static readonly Lazy<IVirtualDesktopManager?> Manager = new(CreateManager, LazyThreadSafetyMode.ExecutionAndPublication);

    private static IVirtualDesktopManager? CreateManager()
    {
        try
        {
            Type? type = Type.GetTypeFromCLSID(VirtualDesktopManagerClass);
            // A type that exists but does not give the interface becomes null as well, and is then
            // treated as "not parked away".
            return type == null ? null : Activator.CreateInstance(type) as IVirtualDesktopManager;
        }
        catch (COMException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (MissingMethodException) { return null; }
    }

    /// <summary>Whether <paramref name="window"/> is on the virtual desktop that is on screen.</summary>
    /// <remarks>
    /// True when the answer can not be had -- there is no COM, or the window is one Windows does not track -- because "not here" is
    /// what leads to a second window being opened, and that is the outcome the caller is trying NOT to produce.
    /// </remarks>
    internal static bool IsOnCurrentWorkspace(IntPtr window)
    {
        IVirtualDesktopManager? m = Manager.Value;
        // A null handle has nothing to ask about, so it gets the same answer as an unavailable
        // manager.
        if (m == null || window == IntPtr.Zero) return true;
        try
        {
            int hr = m.IsWindowOnCurrentVirtualDesktop(window, out int onCurrent);
            // A failed HRESULT counts as "on this desktop", matching the rule for no answer.
            return hr != 0 || onCurrent != 0;
        }
        catch (COMException) { return true; }
    }

    /// <summary>Brings <paramref name="window"/> to the foreground, properly.</summary>
    /// <remarks>
    /// SetForegroundWindow alone is refused when the calling thread is not the one in the foreground. The way round that is
    /// AttachThreadInput to the thread that IS in the foreground, and detaching again straight away.
    /// </remarks>
    internal static void Activate(IntPtr window)
    {
        if (window == IntPtr.Zero) return;
        // Without user32 (X11) the form itself is restored and brought forward.
        try { if (IsIconic(window)) ShowWindow(window, SW_RESTORE); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            if (Control.FromHandle(window) is not Form form) return;
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Activate();
            return;
        }
        // A minimised window is restored first, because bringing it forward alone would leave it
        // minimised.
        if (SetForegroundWindow(window)) return;
        // Passing null for the process pointer asks for the thread only.
        uint foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
        uint here = GetCurrentThreadId();
        // There is nothing to attach to when no window is in the foreground, and attaching to the
        // calling thread itself would do nothing.
        if (foregroundThread == 0 || foregroundThread == here) return;
        if (!AttachThreadInput(here, foregroundThread, true)) return;
        try
        {
            SetForegroundWindow(window);
            BringWindowToTop(window);
        }
        finally { AttachThreadInput(here, foregroundThread, false); }
    }
}

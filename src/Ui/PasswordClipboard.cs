using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using eldeDor.Passwords;

namespace eldeDor.Ui
{
    // Puts something on the system clipboard and takes it back off after a while.
    //
    // The clipboard sequence number is what lets us not wipe out something the user copied
    // after ours.
    static class PasswordClipboard
    {
        // Long enough to paste into a login box; short enough that walking away from the desk
        // doesn't leave the secret lying around.
        internal static readonly TimeSpan Keep = TimeSpan.FromSeconds(30);

        // Copying the same secret twice is two copies: the user needs to see that the second
        // click did something, and needs the clock restarted for whichever they copy last.
        internal static readonly TimeSpan TickFor = TimeSpan.FromSeconds(1.5);

        internal sealed record Copied(string Uuid, string Field);

        internal static Copied? Last { get; private set; }
        internal static long LastAt { get; private set; }
        internal static bool Ticking => Last is not null
            && (Environment.TickCount64 - LastAt) < TickFor.TotalMilliseconds;

        internal static event Action? LastChanged;

        static uint _ours;
        static System.Windows.Forms.Timer? _timer;
        static System.Windows.Forms.Timer? _tick;

        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        // The secret last put there, for systems without a clipboard sequence number.
        static string? _text;

        // Without user32 (X11) there is no sequence number: our own text still standing there is
        // what counts as unchanged.
        static uint Sequence()
        {
            try { return GetClipboardSequenceNumber(); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return _text is not null && Clipboard.ContainsText() && Clipboard.GetText() == _text ? 1u : 0u;
        }

        // Returns false when something else had the clipboard open.
        internal static bool Copy(string text, bool secret, Copied? what = null)
        {
            if (text.Length == 0) return false;
            EnsureWatching();

            DataObject o = new();
            o.SetText(text, TextDataFormat.UnicodeText);
            if (secret)
            {
                // Windows clipboard formats: the first asks clipboard monitors to skip this
                // content, and the two zero DWORDs opt out of clipboard history and cloud sync.
                o.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
                o.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
                o.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
            }
            // Retries five times, 50 ms apart, while another process holds the clipboard. True
            // leaves the data there after we exit.
            try { Clipboard.SetDataObject(o, true, 5, 50); }
            catch (System.Runtime.InteropServices.ExternalException) { return false; }

            Last = what;
            LastAt = Environment.TickCount64;
            // Restart it, so a second Copy gets the full tick rather than whatever the
            // previous click left it at.
            _tick!.Stop();
            _tick.Start();
            LastChanged?.Invoke();

            if (!secret) return true;   // a username isn't something to get rid of
            // Read after our own write. Any later copy changes it, which is how ClearIfOurs leaves
            // that copy alone.
            _text = text;
            _ours = Sequence();
            _timer!.Stop();
            _timer.Start();
            return true;
        }

        static void EnsureWatching()
        {
            if (_timer is not null) return;
            _timer = new() { Interval = (int)Keep.TotalMilliseconds };
            _timer.Tick += (_, _) => ClearIfOurs();
            _tick = new() { Interval = (int)TickFor.TotalMilliseconds };
            // One-shot: it stops itself so listeners hear Ticking end once.
            _tick.Tick += (_, _) => { _tick.Stop(); LastChanged?.Invoke(); };

            // Captured on the first Copy's thread. Forget touches the clipboard and timers, so it
            // is posted back here from whatever thread raises Changed.
            _ui = System.Threading.SynchronizationContext.Current;
            PasswordStore.Changed += () =>
            {
                if (PasswordStore.State != PasswordsState.Unlocked)
                    _ui?.Post(_ => Forget(), null);
            };
        }

        static System.Threading.SynchronizationContext? _ui;

        // The highlight names an entry and a field, not *which* secret it was showing; with
        // nothing to show, it names a secret that isn't there.
        static void Forget()
        {
            ClearIfOurs();
            if (Last is null) return;
            Last = null;
            LastChanged?.Invoke();
        }

        internal static void ClearIfOurs()
        {
            _timer?.Stop();
            if (_ours == 0) return;
            try
            {
                if (Sequence() == _ours)
                    Clipboard.Clear();
            }
            catch (System.Runtime.InteropServices.ExternalException) { }
            // Reset even when the clear failed, so it is never retried later.
            _ours = 0;
            _text = null;
        }
    }
}

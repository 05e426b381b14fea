// Stand-in for CefSharp's views: the WinForms ChromiumWebBrowser and ChromiumHostControl, which
// paint the page plainly (its text, a block a line, links underlined, GET forms as plain
// controls), and the off-screen browser, which paints the same into a bitmap for its render
// handler.
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using CefSharp.Internals;

namespace CefSharp.Internals
{
    /// <summary>One laid-out piece of the page: a run of text, a link, or a form field.</summary>
    internal sealed class Piece
    {
        internal Rectangle Bounds;
        internal string Text;
        internal string Href;
        internal HtmlNode Link;
        internal Font Font;
        internal HtmlNode Field;
        internal Color? Fill;
    }

    /// <summary>Lays the document out a block a line and paints it.</summary>
    internal static class Painter
    {
        private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "br", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "form", "section", "article", "header", "footer",
            "nav", "table", "ul", "ol", "pre", "hr", "main", "fieldset", "details", "summary", "dt", "dd", "blockquote", "body", "label",
        };

        internal static List<Piece> Layout(Graphics g, Engine engine, int width, Font baseFont)
        {
            var pieces = new List<Piece>();
            var doc = engine.Document;
            if (doc is null) return pieces;
            var scale = (float)Math.Pow(1.2, engine.ZoomLevel);
            var normal = new Font(baseFont.FontFamily, baseFont.Size * scale);
            int x = 8, y = 8, line = normal.Height;

            void Break() { if (x > 8) { x = 8; y += line + 4; line = normal.Height; } }
            void Place(string text, Font font, HtmlNode link, HtmlNode field, Size size)
            {
                if (x > 8 && x + size.Width > width - 8) Break();
                var href = link is null ? null : engine.Resolve(link.GetAttributeValue("href", ""));
                pieces.Add(new Piece { Bounds = new Rectangle(new Point(x, y), size), Text = text, Href = href, Link = link, Font = font, Field = field });
                x += size.Width;
                line = Math.Max(line, size.Height);
            }
            void Walk(HtmlNode node, HtmlNode link, Font font)
            {
                switch (node.NodeType)
                {
                    case HtmlNodeType.Text:
                        var space = TextRenderer.MeasureText(g, "a a", font, Size.Empty, TextFormatFlags.NoPadding).Width
                            - TextRenderer.MeasureText(g, "aa", font, Size.Empty, TextFormatFlags.NoPadding).Width;
                        foreach (var word in HtmlEntity.DeEntitize(node.InnerText).Split([' ', '\n', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries))
                        {
                            var size = TextRenderer.MeasureText(g, word, font, Size.Empty, TextFormatFlags.NoPadding);
                            Place(word + " ", font, link, null, new Size(size.Width + space, size.Height));
                        }
                        return;
                    case HtmlNodeType.Comment:
                        return;
                }
                var name = node.Name.ToLowerInvariant();
                if (name is "head" or "script" or "style" or "title" or "template") return;
                if (name is "input" or "select" or "textarea" or "button")
                {
                    if (node.GetAttributeValue("type", "").Equals("hidden", StringComparison.OrdinalIgnoreCase)) return;
                    var label = name == "button" ? HtmlEntity.DeEntitize(node.InnerText).Trim() : node.GetAttributeValue("value", "");
                    var w = name switch
                    {
                        "button" => TextRenderer.MeasureText(label, normal).Width + 24,
                        "input" when node.GetAttributeValue("type", "text") is "checkbox" or "radio" => normal.Height + 4,
                        "input" when node.GetAttributeValue("type", "") is "submit" => TextRenderer.MeasureText(label, normal).Width + 24,
                        _ => Math.Min(260, width - 16),
                    };
                    // Tall enough for the field's own font (the view's, not zoomed): Mono draws no label on a button of 21 px or less.
                    Place(label, normal, null, node, new Size(w, Math.Max(normal.Height, baseFont.Height) + 10));
                    x += 6;
                    return;
                }
                // An empty element with a background colour (a colour swatch) is a block of that colour, a line high.
                if (!node.HasChildNodes && Regex.Match(node.GetAttributeValue("style", ""), @"background(?:-color)?\s*:\s*(#[0-9a-f]{6})\b", RegexOptions.IgnoreCase) is { Success: true } fill)
                {
                    Place("", normal, link, null, new Size(normal.Height, normal.Height));
                    pieces[pieces.Count - 1].Fill = ColorTranslator.FromHtml(fill.Groups[1].Value);
                    return;
                }
                if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1])) font = new Font(normal.FontFamily, normal.Size * (1.9f - 0.15f * (name[1] - '1')), FontStyle.Bold);
                if (name == "a" && node.GetAttributeValue("href", null) is not null) { link = node; font = new Font(font, font.Style | FontStyle.Underline); }
                if (name is "b" or "strong" or "th") font = new Font(font, font.Style | FontStyle.Bold);
                var block = Blocks.Contains(name);
                if (block) Break();
                foreach (var child in node.ChildNodes) Walk(child, link, font);
                if (block) Break();
            }
            Walk(doc.DocumentNode, null, normal);
            return pieces;
        }

        internal static void Paint(Graphics g, Engine engine, List<Piece> pieces, Rectangle area, int scroll)
        {
            g.Clear(Color.White);
            foreach (var piece in pieces)
            {
                var bounds = piece.Bounds;
                bounds.Offset(0, -scroll);
                if (!bounds.IntersectsWith(area)) continue;
                if (piece.Field is { } field)
                {
                    g.DrawRectangle(Pens.Gray, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                    TextRenderer.DrawText(g, piece.Text, piece.Font, bounds, Color.Black, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                    continue;
                }
                if (piece.Fill is { } colour)
                {
                    using (var brush = new SolidBrush(colour)) g.FillRectangle(brush, bounds);
                    g.DrawRectangle(Pens.Gray, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                    continue;
                }
                if (engine.FindTerm is { } term && piece.Text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    g.FillRectangle(Brushes.Yellow, bounds);
                TextRenderer.DrawText(g, piece.Text, piece.Font, bounds.Location, piece.Href is null ? Color.Black : Color.Blue, TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>The page painted into a bitmap of its view's size.</summary>
    internal static class Snapshot
    {
        internal static Func<Engine, Size> SizeOf = _ => new Size(800, 600);

        internal static Bitmap Take(Engine engine)
        {
            var size = SizeOf(engine);
            if (size.Width <= 0 || size.Height <= 0) return null;
            var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bitmap);
            Painter.Paint(g, engine, Painter.Layout(g, engine, size.Width, SystemFonts.DefaultFont), new Rectangle(Point.Empty, size), 0);
            return bitmap;
        }
    }

    /// <summary>The page's source and console, in a plain window.</summary>
    internal sealed class DevToolsWindow : Form
    {
        internal DevToolsWindow(Engine engine)
        {
            Text = "Developer Tools - " + engine.Url;
            Size = new Size(700, 500);
            string[] console;
            lock (engine.ConsoleLines) console = [.. engine.ConsoleLines];
            Controls.Add(new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9),
                Text = (engine.Document?.DocumentNode.OuterHtml ?? "") + "\r\n\r\n--- console ---\r\n" + string.Join("\r\n", console),
            });
        }
    }

    /// <summary>The WinForms view shared by the browser control and the popup host.</summary>
    public abstract class EngineControl : Control, IEngineView
    {
        private List<Piece> _pieces = [];
        private readonly List<Control> _fields = [];
        private int _scroll;
        private HtmlAgilityPack.HtmlDocument _shown;
        internal Engine Engine { get; private set; }

        /// <summary>A handle on the thread that makes views, for a view that has none yet (the engine thread makes none).</summary>
        [ThreadStatic] private static Control _threadMarshal;
        private readonly Control _owner;

        protected EngineControl()
        {
            if (!Cef.CurrentlyOnThread(CefThreadIds.TID_UI))
            {
                if (_threadMarshal is null) { _threadMarshal = new Control(); _threadMarshal.CreateControl(); }
                _owner = _threadMarshal;
            }
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            var previous = Snapshot.SizeOf;
            Snapshot.SizeOf = e => e == Engine ? ClientSize : previous(e);
        }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler IsBrowserInitializedChanged;

        public bool IsBrowserInitialized => Engine is not null;
        public abstract IWebBrowser WebBrowser { get; }

        private string _address;

        internal void Start(Engine engine, string address)
        {
            _address ??= address;
            Cef.Post(() =>
            {
                Engine = engine;
                IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
                WebBrowser.LifeSpanHandler?.OnAfterCreated(WebBrowser, engine);
                engine.Navigate(_address, false, true);
            });
        }

        /// <summary>Before the browser exists the address is kept, and loaded once it does.</summary>
        public void LoadUrl(string url)
        {
            if (Engine is { } engine) engine.LoadUrl(url);
            else _address = url;
        }

        void IEngineView.RaiseAddressChanged(AddressChangedEventArgs e) => AddressChanged?.Invoke(this, e);
        void IEngineView.RaiseTitleChanged(TitleChangedEventArgs e) => TitleChanged?.Invoke(this, e);
        void IEngineView.RaiseLoadingStateChanged(LoadingStateChangedEventArgs e) => LoadingStateChanged?.Invoke(this, e);
        void IEngineView.ShowDevTools(Engine engine) => OnUi(() => new DevToolsWindow(engine).Show());
        void IEngineView.Closed() { }
        void IEngineView.DocumentChanged() => OnUi(Relayout);

        protected void OnUi(Action action)
        {
            if (IsDisposed) return;
            // Text is measured on the window's thread: the drawing library is not safe across threads.
            // A view with no handle yet (a background tab, a window not yet shown) goes through the
            // nearest parent that has one, else through the thread that made it.
            for (Control c = this; c is not null; c = c.Parent)
                if (c.IsHandleCreated) { c.BeginInvoke(action); return; }
            if (_owner is not null) _owner.BeginInvoke(action); else action();
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Relayout(); }

        private void Relayout()
        {
            if (Engine is null || IsDisposed) return;
            // A new document starts at its top; a relayout of the same one keeps its place.
            if (_shown != Engine.Document) (_shown, _scroll) = (Engine.Document, 0);
            using (var g = IsHandleCreated ? CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero)) _pieces = Painter.Layout(g, Engine, Math.Max(ClientSize.Width, 320), Font);
            // The text shown, for assistive tools and for anyone reading the view from code.
            Text = string.Concat(_pieces.Select(p => p.Text));
            // A disposed field keeps the focus under Mono, and the window's keys with it: the view takes it.
            var hadFocus = _fields.Any(f => f.ContainsFocus);
            foreach (var field in _fields) { Controls.Remove(field); field.Dispose(); }
            _fields.Clear();
            if (hadFocus) Focus();
            foreach (var piece in _pieces.Where(p => p.Field is not null))
            {
                var field = MakeField(piece);
                field.Bounds = new Rectangle(piece.Bounds.X, piece.Bounds.Y - _scroll, piece.Bounds.Width, piece.Bounds.Height);
                _fields.Add(field);
                Controls.Add(field);
            }
            Invalidate();
        }

        private Control MakeField(Piece piece)
        {
            var node = piece.Field;
            var type = node.GetAttributeValue("type", "text").ToLowerInvariant();
            Control field;
            switch (node.Name.ToLowerInvariant())
            {
                case "select":
                    var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    var options = node.SelectNodes(".//option")?.ToList() ?? [];
                    foreach (var option in options) box.Items.Add(HtmlEntity.DeEntitize(option.InnerText).Trim());
                    box.SelectedIndex = Math.Max(0, options.FindIndex(o => o.Attributes["selected"] != null));
                    box.SelectedIndexChanged += (_, _) =>
                    {
                        foreach (var option in options) option.Attributes.Remove("selected");
                        if (box.SelectedIndex >= 0) options[box.SelectedIndex].SetAttributeValue("selected", "selected");
                    };
                    field = box;
                    break;
                case "button":
                case "input" when type is "submit" or "button":
                    field = new Button { Text = piece.Text };
                    field.Click += (_, _) => Submit(node);
                    break;
                case "input" when type is "checkbox" or "radio":
                    var check = type == "radio" ? (ButtonBase)new RadioButton { AutoCheck = false } : new CheckBox();
                    void Sync(bool on) { if (on) node.SetAttributeValue("checked", "checked"); else node.Attributes.Remove("checked"); }
                    if (check is CheckBox c) { c.Checked = node.Attributes["checked"] != null; c.CheckedChanged += (_, _) => Sync(c.Checked); }
                    else
                    {
                        var r = (RadioButton)check;
                        r.Checked = node.Attributes["checked"] != null;
                        r.Click += (_, _) =>
                        {
                            foreach (var other in FormOf(node)?.SelectNodes(".//input[@type='radio']") ?? Enumerable.Empty<HtmlNode>())
                                if (other.GetAttributeValue("name", "") == node.GetAttributeValue("name", "")) other.Attributes.Remove("checked");
                            Sync(true);
                            Relayout();
                        };
                    }
                    field = check;
                    break;
                default:
                    var text = new TextBox { Text = HtmlEntity.DeEntitize(node.Name == "textarea" ? node.InnerText : node.GetAttributeValue("value", "")) };
                    text.TextChanged += (_, _) => node.SetAttributeValue("value", text.Text);
                    text.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Submit(null, FormOf(node)); } };
                    field = text;
                    break;
            }
            field.AccessibleName = node.GetAttributeValue("name", "");
            return field;
        }

        private static HtmlNode FormOf(HtmlNode node) => node.AncestorsAndSelf("form").FirstOrDefault();

        /// <summary>Submits the field's form as a GET: every named field with its value, and the pressed button.</summary>
        internal void Submit(HtmlNode pressed, HtmlNode form = null)
        {
            form ??= pressed is null ? null : FormOf(pressed);
            if (form is null || Engine is null) return;
            var pairs = new List<string>();
            foreach (var field in form.Descendants().Where(n => n.Name is "input" or "select" or "textarea"))
            {
                var name = field.GetAttributeValue("name", "");
                var type = field.GetAttributeValue("type", "text").ToLowerInvariant();
                if (name.Length == 0 || type is "submit" or "button" or "image" || field.Attributes["disabled"] != null) continue;
                string value = field.Name switch
                {
                    "select" => (field.SelectNodes(".//option[@selected]")?.FirstOrDefault() ?? field.SelectSingleNode(".//option")) is { } o ? o.GetAttributeValue("value", HtmlEntity.DeEntitize(o.InnerText).Trim()) : null,
                    "textarea" => HtmlEntity.DeEntitize(field.InnerText),
                    _ when type is "checkbox" or "radio" => field.Attributes["checked"] != null ? field.GetAttributeValue("value", "on") : null,
                    _ => HtmlEntity.DeEntitize(field.GetAttributeValue("value", "")),
                };
                if (value is not null) pairs.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
            }
            if (pressed?.GetAttributeValue("name", "") is { Length: > 0 } button)
                pairs.Add(Uri.EscapeDataString(button) + "=" + Uri.EscapeDataString(pressed.GetAttributeValue("value", "")));
            var action = Engine.Resolve(form.GetAttributeValue("action", "")) ?? Engine.Url;
            var target = action.Split('?', '#')[0] + "?" + string.Join("&", pairs);
            Engine.Navigate(target, true, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Engine is null) { e.Graphics.Clear(Color.White); return; }
            Painter.Paint(e.Graphics, Engine, _pieces, e.ClipRectangle, _scroll);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            var bottom = _pieces.Count == 0 ? 0 : _pieces.Max(p => p.Bounds.Bottom);
            _scroll = Math.Max(0, Math.Min(Math.Max(0, bottom - ClientSize.Height + 16), _scroll - e.Delta / 2));
            foreach (var (field, piece) in _fields.Zip(_pieces.Where(p => p.Field is not null), (f, p) => (f, p)))
                field.Top = piece.Bounds.Y - _scroll;
            Invalidate();
        }

        private Piece LinkAt(Point at) => _pieces.FirstOrDefault(p => p.Href is not null && p.Bounds.Contains(at.X, at.Y + _scroll));

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Focus();
            if (Engine is null || LinkAt(e.Location) is not { } link) return;
            var web = WebBrowser;
            if (e.Button == MouseButtons.Right)
            {
                ShowMenu(link.Href, e.Location);
                return;
            }
            if (e.Button == MouseButtons.Middle || ModifierKeys.HasFlag(Keys.Control))
            {
                var url = link.Href;
                Cef.Post(() => web.RequestHandler?.OnOpenUrlFromTab(web, Engine, Engine, url, WindowOpenDisposition.NewBackgroundTab, true));
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (link.Href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) Engine.ExecuteJavaScriptAsync(Uri.UnescapeDataString(link.Href.Substring(11)));
            // A download link is fetched to a file, under its own name when it gives one; a link to a new window goes the popup's way.
            else if (link.Link.Attributes["download"] is { } download) Engine.Download(link.Href, download.Value);
            else if (link.Link.GetAttributeValue("target", "").Equals("_blank", StringComparison.OrdinalIgnoreCase)) { var engine = Engine; Cef.Post(() => engine.Popup(link.Href)); }
            else Engine.Navigate(link.Href, true, true);
        }

        private void ShowMenu(string href, Point at)
        {
            var web = WebBrowser;
            var parameters = new MenuParams(href, Engine.Url);
            var model = new MenuModel();
            web.MenuHandler?.OnBeforeContextMenu(web, Engine, Engine, parameters, model);
            if (model.Items.Count == 0) return;
            var menu = new ContextMenuStrip();
            foreach (var (command, label) in model.Items)
            {
                if (label is null) { menu.Items.Add(new ToolStripSeparator()); continue; }
                var chosen = command;
                menu.Items.Add(label, null, (_, _) => Cef.Post(() => web.MenuHandler?.OnContextMenuCommand(web, Engine, Engine, parameters, chosen, CefEventFlags.None)));
            }
            menu.Show(this, at);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var web = WebBrowser;
            if (Engine is not null && web.KeyboardHandler is { } keys)
            {
                var code = (int)(keyData & Keys.KeyCode);
                var flags = (keyData.HasFlag(Keys.Control) ? CefEventFlags.ControlDown : 0) | (keyData.HasFlag(Keys.Shift) ? CefEventFlags.ShiftDown : 0) | (keyData.HasFlag(Keys.Alt) ? CefEventFlags.AltDown : 0);
                var shortcut = false;
                // The key code is passed as both the Windows and the native key code, only
                // RawKeyDown events are raised, and the system-key flag is always false; CEF gives
                // the native scan code separately and also raises KeyUp and Char events.
                if (keys.OnPreKeyEvent(web, Engine, KeyType.RawKeyDown, code, code, flags, false, ref shortcut)) return true;
                if (shortcut && keys.OnKeyEvent(web, Engine, KeyType.RawKeyDown, code, code, flags, false)) return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Engine is { IsDisposed: false } engine) engine.CloseBrowser(true);
            base.Dispose(disposing);
        }

        private sealed class MenuParams(string link, string page) : IContextMenuParams
        {
            public string LinkUrl { get; } = link;
            public string FrameUrl { get; } = page;
            public string PageUrl { get; } = page;
            /// <summary>
            /// The menu position is always 0,0 here, unlike CEF, where XCoord and YCoord give the
            /// point that was clicked.
            /// </summary>
            public int XCoord => 0;
            public int YCoord => 0;
        }

        private sealed class MenuModel : IMenuModel
        {
            internal readonly List<(CefMenuCommand, string)> Items = [];
            public int Count => Items.Count;
            public bool InsertItemAt(int index, CefMenuCommand commandId, string label) { Items.Insert(Math.Min(index, Items.Count), (commandId, label.Replace("&", ""))); return true; }
            public bool InsertSeparatorAt(int index) { Items.Insert(Math.Min(index, Items.Count), (CefMenuCommand.NoCommand, null)); return true; }
            public bool AddItem(CefMenuCommand commandId, string label) => InsertItemAt(Items.Count, commandId, label);
        }
    }
}

namespace CefSharp.WinForms
{
    public sealed class CefSettings : CefSettingsBase { }

    /// <summary>A browser tab's view: one engine, the handlers the project sets, the plain painting.</summary>
    public class ChromiumWebBrowser : EngineControl, IWebBrowser
    {
        private IRequestContext _context;

        /// <summary>As with the real control, the browser is created once the code that made the control has set it up.</summary>
        public ChromiumWebBrowser(string address = "about:blank")
        {
            OnUi(() => Cef.Post(() => Start(new Engine(this, _context, false), address)));
        }

        public IRequestContext RequestContext
        {
            get => _context;
            set { _context = value; if (Engine is { } engine) engine.RequestContext = value as RequestContext ?? CefSharp.RequestContext.Global; }
        }

        public override IWebBrowser WebBrowser => this;
        public IRequestHandler RequestHandler { get; set; }
        public ILoadHandler LoadHandler { get; set; }
        public IDisplayHandler DisplayHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IDialogHandler DialogHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IPermissionHandler PermissionHandler { get; set; }

        public IBrowser GetBrowser() => Engine ?? throw new InvalidOperationException("The browser has not been created yet.");
    }
}

namespace CefSharp.WinForms.Host
{
    /// <summary>Hosts a popup's browser. The popup's handler calls go to its opener's handlers, as CEF's do.</summary>
    public class ChromiumHostControl : EngineControl
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IBrowser, ChromiumHostControl> Hosts = new();
        private readonly IWebBrowser _opener;

        internal ChromiumHostControl(IWebBrowser opener, object owner) => _opener = opener;

        public override IWebBrowser WebBrowser => _opener;
        public IBrowser BrowserCore => Engine;

        public static ChromiumHostControl FromBrowser(IBrowser browser) =>
            browser is not null && Hosts.TryGetValue(browser, out var control) ? control : null;

        internal void Start(string url)
        {
            var context = (_opener.IsBrowserInitialized ? _opener.GetBrowser().GetHost().RequestContext : null);
            var engine = new Engine(this, context, true);
            Hosts.Add(engine, this);
            Start(engine, url);
        }
    }
}

namespace CefSharp.OffScreen
{
    /// <summary>A browser with no window: it paints the page into a bitmap of its Size and hands it to its render handler.</summary>
    public sealed class ChromiumWebBrowser : IWebBrowser, IEngineView
    {
        private readonly string _address;
        private readonly IRequestContext _context;
        private Engine _engine;
        private System.Threading.Timer _frames;
        private volatile bool _dirty = true;

        /// <summary>
        /// onAfterBrowserCreated and useLegacyRenderHandler are ignored in this stub, unlike
        /// CefSharp, which calls onAfterBrowserCreated once the browser exists. From
        /// browserSettings only WindowlessFrameRate is read.
        /// </summary>
        public ChromiumWebBrowser(string address = "", IBrowserSettings browserSettings = null, IRequestContext requestContext = null,
            bool automaticallyCreateBrowser = true, Action<IBrowser> onAfterBrowserCreated = null, bool useLegacyRenderHandler = true)
        {
            _address = address;
            _context = requestContext;
            if (automaticallyCreateBrowser) CreateBrowser(null, browserSettings);
        }

        public Size Size { get; set; } = new(1366, 768);
        public IRenderHandler RenderHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public ILoadHandler LoadHandler { get; set; }
        public IDisplayHandler DisplayHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IDialogHandler DialogHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IPermissionHandler PermissionHandler { get; set; }
        public bool IsBrowserInitialized => _engine is not null;
        IWebBrowser IEngineView.WebBrowser => this;

        /// <summary>
        /// Before the browser is created this returns null, unlike CefSharp's offscreen browser,
        /// which throws.
        /// </summary>
        public IBrowser GetBrowser() => _engine;

        public void LoadUrl(string url) => _engine?.LoadUrl(url);

        public void CreateBrowser(IWindowInfo windowInfo = null, IBrowserSettings browserSettings = null)
        {
            var rate = Math.Max(1, Math.Min(60, browserSettings?.WindowlessFrameRate ?? 30));
            Cef.Post(() =>
            {
                _engine = new Engine(this, _context, false);
                var previous = Snapshot.SizeOf;
                Snapshot.SizeOf = e => e == _engine ? Size : previous(e);
                LifeSpanHandler?.OnAfterCreated(this, _engine);
                _frames = new System.Threading.Timer(_ => Cef.Post(Paint), null, 0, 1000 / rate);
                _engine.Navigate(_address, false, true);
            });
        }

        private void Paint()
        {
            if (!_dirty || _engine is null || _engine.IsDisposed || RenderHandler is not { } render) return;
            _dirty = false;
            using var frame = Snapshot.Take(_engine);
            if (frame is null) return;
            // The whole view is handed over on every dirty frame with a full-size rectangle,
            // whereas CEF passes only the changed regions.
            var data = frame.LockBits(new Rectangle(Point.Empty, frame.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { render.OnPaint(PaintElementType.View, new Structs.Rect(0, 0, frame.Width, frame.Height), data.Scan0, frame.Width, frame.Height); }
            finally { frame.UnlockBits(data); }
        }

        void IEngineView.DocumentChanged() => _dirty = true;
        /// <summary>
        /// The address and title changes raise no AddressChanged or TitleChanged event in this
        /// stub, unlike CefSharp's offscreen browser, which exposes both events.
        /// </summary>
        void IEngineView.RaiseAddressChanged(AddressChangedEventArgs e) { }
        void IEngineView.RaiseTitleChanged(TitleChangedEventArgs e) { }
        void IEngineView.RaiseLoadingStateChanged(LoadingStateChangedEventArgs e) => _dirty = true;
        void IEngineView.ShowDevTools(Engine engine) { }
        void IEngineView.Closed() => _frames?.Dispose();

        public void Dispose()
        {
            _frames?.Dispose();
            if (_engine is { IsDisposed: false } engine) Cef.Post(() => engine.CloseBrowser(true));
        }
    }
}

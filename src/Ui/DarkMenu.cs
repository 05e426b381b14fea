namespace eldeDor.Ui;

/// <summary>The browser's menus: dark, in the chrome's colours, opened below the button that asked for them.</summary>
internal static class DarkMenu
{
    /// <param name="anchor">The screen bounds of the button that opens the menu, for placing it.</param>
    internal static ContextMenuStrip Create(Func<Rectangle>? anchor = null)
    {
        var menu = new ContextMenuStrip { ShowImageMargin = false };
        Style(menu);
        if (anchor is not null)
            menu.Opening += (_, _) =>
            {
                if (menu.Visible) return;
                var at = anchor();
                if (!at.IsEmpty) menu.BeginInvoke(new Action(() => menu.Left = Math.Max(0, at.Right - menu.Width)));
            };
        return menu;
    }

    /// <summary>Opens the menu at a point in the owner's client area.</summary>
    internal static void Show(ContextMenuStrip menu, Control owner, Point atOwnerClient, ToolStripDropDownDirection dir = ToolStripDropDownDirection.Default) =>
        menu.Show(owner, atOwnerClient, dir);

    internal static void Style(ToolStripDropDown dropDown)
    {
        dropDown.Renderer = new Renderer();
        dropDown.BackColor = Brand.Surface;
        dropDown.ForeColor = Theme.Text;
        dropDown.Font = Brand.Font;
        dropDown.ItemAdded += (_, e) => e.Item.ForeColor = Theme.Text;
    }

    /// <summary>The menu's first row: a heading that is also a switch, such as Location Services.</summary>
    internal sealed class HeaderItem : ToolStripMenuItem
    {
        internal HeaderItem(string text, EventHandler onClick) : base(text, null, onClick)
        {
            Font = new Font(Brand.Font, FontStyle.Bold);
        }
    }

    private sealed class Renderer : ToolStripProfessionalRenderer
    {
        internal Renderer() : base(new Colours()) => RoundedEdges = false;

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Passive;
            base.OnRenderItemText(e);
        }
    }

    private sealed class Colours : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Brand.Surface;
        public override Color MenuBorder => Theme.Border;
        public override Color MenuItemBorder => Theme.Highlight;
        public override Color MenuItemSelected => Brand.PillHover;
        public override Color MenuItemSelectedGradientBegin => Brand.PillHover;
        public override Color MenuItemSelectedGradientEnd => Brand.PillHover;
        public override Color SeparatorDark => Theme.Border;
        public override Color SeparatorLight => Theme.Border;
        public override Color ImageMarginGradientBegin => Brand.Surface;
        public override Color ImageMarginGradientMiddle => Brand.Surface;
        public override Color ImageMarginGradientEnd => Brand.Surface;
        public override Color CheckBackground => Brand.PillActive;
        public override Color CheckSelectedBackground => Brand.PillActive;
    }
}

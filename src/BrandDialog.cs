using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolvaTor
{
    // Marka görünümlü küçük kalıcı pencerelerin ortak iskeleti: üstte etiketli satırlar
    // (MainForm.Row ile), altında bir uyarı satırı, en altta sağa yaslı düğmeler.
    internal class BrandDialog : Form
    {
        protected readonly TableLayoutPanel Table = new TableLayoutPanel();
        protected readonly Label Warning = new Label();
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel();

        protected BrandDialog(string title, int width)
        {
            Text = title;
            Icon = Brand.AppIcon ?? SystemIcons.Application;
            Font = Brand.UI(9.5f);
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;

            Table.Dock = DockStyle.Top;
            Table.AutoSize = true;
            Table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Table.Padding = new Padding(Brand.S(14), Brand.S(12), Brand.S(14), 0);
            Table.ColumnCount = 2;
            Table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Warning.AutoSize = true;
            Warning.MaximumSize = new Size(Brand.S(width - 40), 0);
            Warning.ForeColor = Brand.Danger;

            var bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = Brand.S(54);
            bottom.BackColor = Brand.Back;
            bottom.Padding = new Padding(Brand.S(10), Brand.S(10), Brand.S(4), 0);
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            bottom.Controls.Add(buttons);
            Controls.Add(Table);
            Controls.Add(bottom);
            ClientSize = new Size(Brand.S(width), Brand.S(200));
            Load += delegate { ClientSize = new Size(ClientSize.Width, Table.PreferredSize.Height + bottom.Height + Brand.S(12)); };
        }

        /// <summary>
        /// Buttons are added right to left, so the first one added stands rightmost. A result other
        /// than None closes the dialog with it; None leaves closing to the caller's handler.
        /// </summary>
        protected Button AddButton(string text, char glyph, int kind, DialogResult result)
        {
            Button b = Brand.MakeButton(text, glyph, kind, 110);
            b.DialogResult = result;
            buttons.Controls.Add(b);
            return b;
        }
    }
}

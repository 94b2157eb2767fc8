/*
 * Shows a topmost prompt naming who wants to connect and whether they asked for view-only or full
 * control; the caller reads DialogResult, with Yes meaning accept.
 */
using System;
using System.Windows.Forms;

namespace SolvaTor
{
    // Gelen bağlantı isteği: kim bağlanmak istiyor ve oturum türü; "Kabul" Yes, diğer her şey ret.
    internal sealed class IncomingRequestForm : BrandDialog
    {
        public IncomingRequestForm(string who, bool viewOnly) : base("solvaTor - Bağlantı isteği", 400)
        {
            // Kept above other windows so the request is not hidden on the host's desktop.
            TopMost = true;
            Label l = new Label();
            l.AutoSize = true;
            l.Font = Brand.UI(10f, true);
            l.Text = "Bu bilgisayara bağlanmak isteyen var.";
            Label from = new Label();
            from.AutoSize = true;
            from.Text = who;
            Label mode = new Label();
            mode.AutoSize = true;
            mode.Text = viewOnly ? "Sadece izleme (fare ve klavye kapalı)" : "Tam kontrol (fare ve klavye)";
            MainForm.Row(Table, null, l);
            MainForm.Row(Table, "Kimden", from);
            MainForm.Row(Table, "Oturum", mode);
            Button yes = AddButton("Kabul", '\uE73E', 3, DialogResult.Yes);
            // As CancelButton, Escape presses this button and yields No.
            CancelButton = AddButton("Reddet", '\uE711', 2, DialogResult.No);
            // Enter accepts.
            AcceptButton = yes;
        }
    }
}

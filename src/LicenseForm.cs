/*
 * Shows the saved licence status and lets the user activate with a username and password or remove
 * the saved licence. Both successful actions close the dialog with OK so the caller can refresh; a
 * failed activation keeps it open after showing the message.
 */
using System;
using System.Windows.Forms;

namespace SolvaTor
{
    // Lisans kaydı: durum, kullanıcı adı/şifre ile etkinleştirme ve kaydı kaldırma.
    internal sealed class LicenseForm : BrandDialog
    {
        private readonly TextBox user = MainForm.Field(""), pass = MainForm.Field("");

        public LicenseForm() : base("solvaTor - Lisans", 420)
        {
            Label status = new Label();
            status.AutoSize = true;
            status.Font = Brand.UI(10f, true);
            status.ForeColor = Brand.TealDark;
            status.Text = License.StatusText();
            pass.UseSystemPasswordChar = true;
            MainForm.Row(Table, null, status);
            MainForm.Row(Table, "Kullanıcı adı", user);
            MainForm.Row(Table, "Şifre", pass);
            // DialogResult.None keeps the form open on click; the handler decides whether to
            // close.
            Button activate = AddButton("Etkinleştir", '\uE73E', 0, DialogResult.None);
            CancelButton = AddButton("Kapat", '\uE711', 1, DialogResult.Cancel);
            AcceptButton = activate;
            activate.Click += delegate
            {
                string msg;
                // Activate runs on the UI thread, so the wait cursor is the only feedback while it
                // blocks.
                Cursor = Cursors.WaitCursor;
                bool ok = License.Activate(user.Text, pass.Text, out msg);
                Cursor = Cursors.Default;
                // msg comes from Activate on both outcomes; only the icon follows the result.
                MessageBox.Show(this, msg, "solvaTor - Lisans", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Only a successful activation closes the form.
                if (ok) DialogResult = DialogResult.OK;
            };
            // Only while a licence is saved, valid or not.
            if (License.Current != null)
            {
                Button clear = AddButton("Kaydı kaldır", '\uE74D', 2, DialogResult.None);
                clear.Click += delegate
                {
                    if (MessageBox.Show(this, "Lisans kaydı bu bilgisayardan kaldırılsın mı?", "solvaTor - Lisans",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    License.Clear();
                    // Clearing also returns OK, so the caller refreshes as it does after
                    // activation.
                    DialogResult = DialogResult.OK;
                };
            }
        }
    }
}

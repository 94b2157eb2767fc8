/*
 * Asks twice for the fixed password and returns it only when both entries match and the first has
 * at least six characters. Checks run in the OK handler, which otherwise keeps the dialog open and
 * shows the reason in Warning. The constructor is private, so Ask is the only way to show it.
 */
using System;
using System.Windows.Forms;

namespace SolvaTor
{
    // Katılımsız erişim için sabit şifreyi iki kez sorar.
    internal sealed class PwDialog : BrandDialog
    {
        private readonly TextBox pw1 = MainForm.Field(""), pw2 = MainForm.Field("");

        private PwDialog() : base("solvaTor - Sabit şifre", 380)
        {
            pw1.UseSystemPasswordChar = pw2.UseSystemPasswordChar = true;
            MainForm.Row(Table, "Sabit şifre", pw1);
            MainForm.Row(Table, "Tekrar", pw2);
            MainForm.Row(Table, null, Warning);
            // None, so a failed check does not close the dialog.
            Button ok = AddButton("Tamam", '\uE73E', 0, DialogResult.None);
            CancelButton = AddButton("Vazgeç", '\uE711', 1, DialogResult.Cancel);
            AcceptButton = ok;
            // The same 6-character minimum StartShare demands of the one-time password.
            ok.Click += delegate
            {
                // Length is checked first, so a short password with a mismatched repeat reports
                // the length.
                if (pw1.Text.Length < 6) Warning.Text = "Şifre en az 6 karakter olmalı.";
                else if (pw1.Text != pw2.Text) Warning.Text = "Şifreler eşleşmiyor.";
                else DialogResult = DialogResult.OK;
            };
        }

        // Vazgeçilirse null.
        public static string Ask(IWin32Window owner)
        {
            using (PwDialog d = new PwDialog())
                return d.ShowDialog(owner) == DialogResult.OK ? d.pw1.Text : null;
        }
    }
}

using System;
using System.Windows.Forms;

namespace SolvaTor
{
    // Adres defteri kaydı ekleme/düzenleme: isim, ID veya IP[:port] ve şifre.
    internal sealed class EntryDialog : BrandDialog
    {
        private readonly TextBox name = MainForm.Field(""), id = MainForm.Field(""), pw = MainForm.Field("");

        private EntryDialog(AddressBook.Entry existing, string suggestId)
            : base(existing == null ? "Yeni kayıt" : "Kaydı düzenle", 400)
        {
            if (existing != null) { name.Text = existing.Name; id.Text = existing.Id; pw.Text = existing.Pw; }
            else id.Text = suggestId ?? "";
            pw.UseSystemPasswordChar = true;
            MainForm.Row(Table, "İsim", name);
            MainForm.Row(Table, "ID / IP", id);
            MainForm.Row(Table, "Şifre", pw);
            MainForm.Row(Table, null, Warning);
            Button ok = AddButton("Kaydet", '\uE74E', 0, DialogResult.None);
            CancelButton = AddButton("Vazgeç", '\uE711', 1, DialogResult.Cancel);
            AcceptButton = ok;
            ok.Click += delegate
            {
                if (name.Text.Trim().Length == 0 || id.Text.Trim().Length == 0) Warning.Text = "İsim ve ID / IP gerekli.";
                else DialogResult = DialogResult.OK;
            };
        }

        /// <summary>
        /// The ID comes back as a connection needs it: digits and spaces are a relay ID and lose
        /// the spaces ("272 754 307" gives "272754307"); anything else is an address, kept as typed.
        /// </summary>
        public static AddressBook.Entry Ask(IWin32Window owner, AddressBook.Entry existing, string suggestId)
        {
            using (EntryDialog d = new EntryDialog(existing, suggestId))
            {
                if (d.ShowDialog(owner) != DialogResult.OK) return null;
                string target = d.id.Text.Trim();
                bool relayId = true;
                foreach (char c in target) if (!((c >= '0' && c <= '9') || c == ' ')) relayId = false;
                if (relayId) target = target.Replace(" ", "");
                return new AddressBook.Entry { Name = d.name.Text.Trim(), Id = target, Pw = d.pw.Text };
            }
        }
    }
}

/*
 * Shows the saved address book entries as a list sorted by name, where the user can pick, add,
 * edit or delete an entry. Every change goes through Persist, which saves the whole list and then
 * rebuilds the view with Refill. Each row keeps its entry object in Tag, and Current reads that
 * back to find the selection. Choosing a row copies its Id and Pw into the public fields and
 * closes the dialog with OK, so callers should read SelectedId and SelectedPw only after that
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SolvaTor
{
    // Adres defteri listesi: saklanan kimlikler, her satir parolasiyla birlikte.
    // Secilen kaydin kimligi ve parolasi cagirana dondurulur.
    internal sealed class AddressBookForm : Form
    {
        private readonly ListView lv = new ListView();
        /// <summary>
        /// Loaded once when the form is built, this list is what gets shown and what gets saved.
        /// </summary>
        private readonly List<AddressBook.Entry> items = AddressBook.Load();
        /// <summary>
        /// Used only by AddNew, as the suggested ID for a new entry.
        /// </summary>
        private readonly string suggest;
        public string SelectedId;   // Secilen kaydin YOLLANACAK hali: yerelse 9 hane, uzak IP ise ip:port
        public string SelectedPw;   // Bu kayda ait parola (kayitta varsa)

        public AddressBookForm(string suggestId)
        {
            suggest = suggestId;
            Text = "Adres defteri";
            Icon = Brand.AppIcon ?? SystemIcons.Application;
            Font = Brand.UI(9.5f, false);
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(Brand.S(470), Brand.S(360));

            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.HideSelection = false;
            lv.MultiSelect = false;
            lv.BorderStyle = BorderStyle.None;
            lv.Dock = DockStyle.Fill;
            lv.Columns.Add("İsim", Brand.S(190));
            lv.Columns.Add("ID / IP", Brand.S(140));
            lv.Columns.Add("Şifre", Brand.S(100));
            // A double-click does the same thing as the Seç button.
            lv.DoubleClick += (s, e) => Choose();

            var bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = Brand.S(58);
            bottom.BackColor = Brand.Back;
            bottom.Padding = new Padding(Brand.S(10), Brand.S(10), Brand.S(10), 0);
            var row = new FlowLayoutPanel();
            row.Dock = DockStyle.Fill;
            var bSel = Brand.MakeButton("Seç", '\uE73E', 0, 85);
            var bNew = Brand.MakeButton("Yeni", '\uE710', 1, 85);
            var bEdit = Brand.MakeButton("Düzenle", '\uE70F', 1, 105);
            var bDel = Brand.MakeButton("Sil", '\uE74D', 2, 80);
            bSel.Click += (s, e) => Choose();
            bNew.Click += (s, e) => AddNew();
            bEdit.Click += (s, e) => EditSel();
            bDel.Click += (s, e) => DeleteSel();
            row.Controls.Add(bSel);
            row.Controls.Add(bNew);
            row.Controls.Add(bEdit);
            row.Controls.Add(bDel);
            bottom.Controls.Add(row);

            // The fill control is added before the bottom panel so that the panel docks first and
            // the list fills only the space left over.
            Controls.Add(lv);
            Controls.Add(bottom);
            Refill();
        }

        // 9 haneli yerel ID gosterimde bosluklu olur; IP'ler oldugu gibi.
        private static string DisplayId(string id)
        {
            // Any non-digit character keeps the string as it is. An empty id has no characters, so
            // it also goes to FormatId.
            foreach (char c in id)
                if (c < '0' || c > '9')
                    return id;                    // ip:port (veya metin) -- oldugu gibi
            return MainForm.FormatId(id);         // 272754307 -> 272 754 307
        }

        private void Refill()
        {
            // This sorts the backing list itself, not just the view, so later saves write the
            // entries in name order.
            items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            lv.Items.Clear();
            foreach (var e in items)
            {
                var it = new ListViewItem(e.Name);
                it.SubItems.Add(DisplayId(e.Id));
                // The real password is never shown. Any non-empty password appears as the same
                // fixed mask.
                it.SubItems.Add(string.IsNullOrEmpty(e.Pw) ? "" : "••••••");
                // Tag holds the same object that is in items, so EditSel changes the stored entry
                // in place.
                it.Tag = e;
                lv.Items.Add(it);
            }
        }
        private AddressBook.Entry Current()
        {
            // Returns null when nothing is selected. Since MultiSelect is off, there is at most
            // one selected row.
            return lv.SelectedItems.Count == 0 ? null : (AddressBook.Entry)lv.SelectedItems[0].Tag;
        }
        private void Persist()
        {
            // If saving fails, the user sees a message, but the change stays in memory and the
            // view is still redrawn.
            if (!AddressBook.Save(items))
                MessageBox.Show(this, "Adres defteri kaydedilemedi.", "solvaTor");
            Refill();
        }
        private void Choose()
        {
            var e = Current();
            if (e == null) return;
            SelectedId = e.Id;
            SelectedPw = e.Pw;
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
        private void AddNew()
        {
            // A null result means the user cancelled, and nothing is added.
            var e = EntryDialog.Ask(this, null, suggest);
            if (e == null) return;
            items.Add(e);
            Persist();
        }
        private void EditSel()
        {
            var e = Current();
            if (e == null) return;
            // The edited values are copied onto the existing object rather than replacing it, so
            // its place in items and its row Tag stay the same.
            var n = EntryDialog.Ask(this, e, null);
            if (n == null) return;
            e.Name = n.Name;
            e.Id = n.Id;
            e.Pw = n.Pw;
            Persist();
        }
        private void DeleteSel()
        {
            var e = Current();
            if (e == null) return;
            // Only a Yes answer goes on to delete the entry.
            if (MessageBox.Show(this, "\"" + e.Name + "\" kaydı silinsin mi?", "solvaTor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            items.Remove(e);
            Persist();
        }
    }
}

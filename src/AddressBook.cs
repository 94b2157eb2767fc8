using System;
using System.Collections.Generic;
using System.IO;

namespace SolvaTor
{
    /// <summary>
    /// The user's saved connections, kept per user. Passwords are stored protected the way License
    /// protects its records.
    /// </summary>
    internal static class AddressBook
    {
        internal sealed class Entry
        {
            public string Name = "";
            public string Id = "";     // relay ID as digits, or ip[:port]
            public string Pw = "";
        }

        static readonly string FilePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "solvaTor"), "addressbook.dat");

        /// <summary>
        /// Empty when nothing is stored or the store can't be read; a password that can't be
        /// unprotected comes back empty.
        /// </summary>
        public static List<Entry> Load()
        {
            var list = new List<Entry>();
            try
            {
                if (!File.Exists(FilePath)) return list;
                using (var r = new BinaryReader(File.OpenRead(FilePath)))
                {
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        var e = new Entry { Name = r.ReadString(), Id = r.ReadString() };
                        string pw = r.ReadString();
                        e.Pw = pw.Length == 0 ? "" : (License.Dec(pw) ?? "");
                        list.Add(e);
                    }
                }
            }
            catch { return new List<Entry>(); }
            return list;
        }

        // A password that can't be protected is not written in the clear: the save fails instead.
        public static bool Save(List<Entry> items)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    var w = new BinaryWriter(ms);
                    w.Write(items.Count);
                    foreach (var e in items)
                    {
                        string pw = string.IsNullOrEmpty(e.Pw) ? "" : License.Enc(e.Pw);
                        if (pw == null) return false;
                        w.Write(e.Name ?? ""); w.Write(e.Id ?? ""); w.Write(pw);
                    }
                    w.Flush();
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllBytes(FilePath, ms.ToArray());
                }
                return true;
            }
            catch { return false; }
        }
    }
}

/*
 * xUnit tests for host pieces: Img.Diff's tile-based change bounds, the persistent nine-digit id
 * from Settings, and an AddressBook save-and-load round trip. They run against the stored data,
 * which is why the address-book test writes the previous list back in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace SolvaTor.Tests
{
    public class HostTests
    {
        [Fact]
        public void DiffBoundsTheChangedTiles()
        {
            using (var a = new Bitmap(200, 150, PixelFormat.Format32bppRgb))
            using (var b = new Bitmap(200, 150, PixelFormat.Format32bppRgb))
            {
                // Two identical blank bitmaps give an empty rectangle.
                Assert.Equal(Rectangle.Empty, Img.Diff(a, b));
                b.SetPixel(70, 10, Color.Red);
                b.SetPixel(199, 149, Color.Red);
                // Tiles (64,0) and the last, clipped (192,128) one.
                Assert.Equal(Rectangle.FromLTRB(64, 0, 200, 150), Img.Diff(a, b));
            }
        }

        [Fact]
        public void IdIsNineDigitsAndKept()
        {
            string id = Settings.LoadId();
            Assert.Matches("^[0-9]{9}$", id);
            // A second load must return the same id rather than a new one.
            Assert.Equal(id, Settings.LoadId());
        }

        [Fact]
        public void AddressBookKeepsAllFields()
        {
            var before = AddressBook.Load();
            try
            {
                var list = new List<AddressBook.Entry>
                {
                    new AddressBook.Entry { Name = "Ofis", Id = "272754307", Pw = "gizli şifre" },
                    new AddressBook.Entry { Name = "Ev", Id = "192.168.1.20:7770", Pw = "" },
                };
                Assert.True(AddressBook.Save(list));
                var back = AddressBook.Load();
                Assert.Equal(2, back.Count);
                Assert.Equal(new[] { "Ofis", "272754307", "gizli şifre" }, new[] { back[0].Name, back[0].Id, back[0].Pw });
                Assert.Equal(new[] { "Ev", "192.168.1.20:7770", "" }, new[] { back[1].Name, back[1].Id, back[1].Pw });
            }
            finally { AddressBook.Save(before); }
        }
    }
}

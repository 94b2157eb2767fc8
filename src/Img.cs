/*
 * Encodes bitmaps to JPEG at a chosen quality and finds the bounding box of 64-pixel tiles that
 * differ between two bitmaps. The JPEG encoder is looked up once and reused by every encode call.
 * Diff locks both bitmaps, compares each tile's rows with memcmp, and unlocks both even if a step
 * throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace SolvaTor {
    // Image utilities: JPEG encode + finding changed block rectangle (diff).
    internal static class Img {
        /// <summary>
        /// Stays null when no encoder reports the JPEG MIME type.
        /// </summary>
        static readonly ImageCodecInfo jpg = Find();

        static ImageCodecInfo Find() {
            foreach (var c in ImageCodecInfo.GetImageEncoders())
                if (c.MimeType == "image/jpeg") return c;
            return null;
        }

        public static byte[] Jpeg(Bitmap b, int q) {
            using (var ms = new MemoryStream())
            using (var p = new EncoderParameters(1)) {
                p.Param[0] = new EncoderParameter(Encoder.Quality, (long)q);
                b.Save(ms, jpg, p);
                return ms.ToArray();
            }
        }

        // Block-based diff: compares 64x64 tiles row by row with memcmp
        // and returns the bounding rectangle of the changed tiles (empty if none).
        public static Rectangle Diff(Bitmap a, Bitmap b) {
            int W = a.Width, H = a.Height;
            var rect = new Rectangle(0, 0, W, H);
            var da = a.LockBits(rect, ImageLockMode.ReadOnly, a.PixelFormat);
            BitmapData db;
            // If locking b fails, a is unlocked before rethrowing so it is not left locked.
            try { db = b.LockBits(rect, ImageLockMode.ReadOnly, b.PixelFormat); } catch { a.UnlockBits(da); throw; }
            // maxX stays -1 when no tile differs, which signals an empty result.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            try {
                const int BS = 64;
                for (int y = 0; y < H; y += BS) {
                    // Edge tiles are clipped: a height of 100 gives rows of 64 and 36.
                    int bh = Math.Min(BS, H - y);
                    for (int x = 0; x < W; x += BS) {
                        int bw = Math.Min(BS, W - x);
                        bool diff = false;
                        for (int r = 0; r < bh && !diff; r++) {
                            // Offsets assume 4 bytes per pixel and that b shares a's size and
                            // stride.
                            long off = (long)(y + r) * da.Stride + (long)x * 4;
                            IntPtr pa = new IntPtr(da.Scan0.ToInt64() + off);
                            IntPtr pb = new IntPtr(db.Scan0.ToInt64() + off);
                            if (Native.memcmp(pa, pb, new UIntPtr((uint)(bw * 4))) != 0) diff = true;
                        }
                        if (!diff) continue;
                        if (x < minX) minX = x;
                        if (y < minY) minY = y;
                        // Right and bottom bounds are exclusive.
                        if (x + bw > maxX) maxX = x + bw;
                        if (y + bh > maxY) maxY = y + bh;
                    }
                }
            } finally { a.UnlockBits(da); b.UnlockBits(db); }
            if (maxX < 0) return Rectangle.Empty;
            // For example, a 100x100 image where only the tile at x=64, y=0 differs gives X=64,
            // Y=0, width 36, height 64.
            return Rectangle.FromLTRB(minX, minY, maxX, maxY);
        }
    }
}

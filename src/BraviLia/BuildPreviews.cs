// The preview images of the Assembly Creation tab, drawn from the panel sizes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace BraviLia
{
    /// <summary>
    /// Plain outline drawings in inches, scaled to about 200 pixels: panels in their shape with
    /// their name, rows laid out by row and column, the front face left of the back face, and a
    /// post below when the assembly has one. Null means there is nothing to show.
    /// </summary>
    public static class BuildPreviews
    {
        /// <summary>
        /// Inches between neighbouring panels in a row and between stacked rows.
        /// </summary>
        private const float Gap = 2f;
        /// <summary>
        /// Inches between the front and back face drawings; the assembly overload adds it after
        /// every face and takes one off the final width.
        /// </summary>
        private const float FaceGap = 24f;
        private const float PostWidth = 4f;
        /// <summary>
        /// Every post is drawn as a 4 by 84 inch bar.
        /// </summary>
        private const float PostHeight = 84f;
        /// <summary>
        /// A single panel fills the whole canvas. A zero width returns null here, even though
        /// PanelSize would give such a panel 24 inches.
        /// </summary>
        public static BitmapImage BuildPreview(SignPanel panel)
        {
            if (panel == null || panel.Width == 0)
            {
                return null;
            }
            Drawing.SizeF size = PanelSize(panel);
            return Render(size.Width, size.Height, (g, pen) => DrawPanel(g, pen, panel, new Drawing.RectangleF(0, 0, size.Width, size.Height)));
        }
        public static BitmapImage BuildPreview(SignAssembly assembly)
        {
            if (assembly == null)
            {
                return null;
            }
            // A post is drawn under each face for every structure except "Panel Only" and an empty
            // structure.
            bool hasPost = assembly.IsPostOnly || assembly.IsPanelAndPost || assembly.Combined;
            List<KeyValuePair<SignPanel, Drawing.RectangleF>> placed = new List<KeyValuePair<SignPanel, Drawing.RectangleF>>();
            List<Drawing.RectangleF> posts = new List<Drawing.RectangleF>();
            float x = 0, height = 0;
            // Grouping on Front with keys in descending order puts the front face (true) first, so
            // the front lands at x = 0 and the back lands to its right.
            foreach (IGrouping<bool, SignPanel> face in assembly.Panels.GroupBy(p => p.Front).OrderByDescending(f => f.Key))
            {
                // Rows are ordered by row number and each row's panels by column, so the rows of a
                // face stack top-down in row order.
                List<List<SignPanel>> rows = face.GroupBy(p => p.Row).OrderBy(r => r.Key).Select(r => r.OrderBy(p => p.Column).ToList()).ToList();
                // The face is as wide as its widest row. For example, rows of 36 and of 24 + 2 +
                // 24 give a faceWidth of 50.
                float faceWidth = rows.Max(r => RowWidth(r));
                float y = 0;
                foreach (List<SignPanel> row in rows)
                {
                    float rowWidth = RowWidth(row);
                    // The row is as tall as its tallest panel.
                    float rowHeight = row.Max(p => PanelSize(p).Height);
                    // The justification offset is 0 for "Left" and the full slack for "Right"; any
                    // other value centres the row. With faceWidth 50 and a 36-inch row, Right
                    // gives 14 and centring gives 7.
                    float px = x + (assembly.Justification == "Left" ? 0 : assembly.Justification == "Right" ? faceWidth - rowWidth : (faceWidth - rowWidth) / 2);
                    foreach (SignPanel p in row)
                    {
                        Drawing.SizeF size = PanelSize(p);
                        // Panels sit on the row's bottom edge: in a 30-inch row, a 24-inch panel
                        // starts 6 inches down.
                        placed.Add(new KeyValuePair<SignPanel, Drawing.RectangleF>(p, new Drawing.RectangleF(px, y + rowHeight - size.Height, size.Width, size.Height)));
                        px += size.Width + Gap;
                    }
                    y += rowHeight + Gap;
                }
                // This drops the gap added after the last row, so y is the bottom of the face,
                // where its post starts.
                y -= Gap;
                if (hasPost)
                {
                    // The post is centred under the face.
                    posts.Add(new Drawing.RectangleF(x + (faceWidth - PostWidth) / 2, y, PostWidth, PostHeight));
                }
                // The height is the tallest face, plus the post height when there is a post.
                height = Math.Max(height, y + (hasPost ? PostHeight : 0));
                // After the loop, x minus one FaceGap is the total drawing width.
                x += faceWidth + FaceGap;
            }
            // With no panels, a post-bearing assembly shows a lone post; x is set so that x -
            // FaceGap equals PostWidth.
            if (placed.Count == 0)
            {
                if (!hasPost)
                {
                    return null;
                }
                posts.Add(new Drawing.RectangleF(0, 0, PostWidth, PostHeight));
                x = PostWidth + FaceGap;
                height = PostHeight;
            }
            // Posts are filled first, so panels drawn afterwards cover their tops.
            return Render(x - FaceGap, height, (g, pen) =>
            {
                foreach (Drawing.RectangleF post in posts)
                {
                    g.FillRectangle(Drawing.Brushes.Gray, post);
                }
                foreach (KeyValuePair<SignPanel, Drawing.RectangleF> item in placed)
                {
                    DrawPanel(g, pen, item.Key, item.Value);
                }
            });
        }
        /// <summary>
        /// The canvas is 48 inches wide, with a 12-inch strip on top for the block name and a
        /// ground line at the foot of the post.
        /// </summary>
        public static BitmapImage BuildPreview(SignPost post)
        {
            if (post == null || string.IsNullOrEmpty(post.BlockName))
            {
                return null;
            }
            const float width = 48f, label = 12f;
            return Render(width, label + PostHeight, (g, pen) =>
            {
                g.FillRectangle(Drawing.Brushes.Gray, (width - PostWidth) / 2, label, PostWidth, PostHeight);
                g.DrawLine(pen, 0, label + PostHeight, width, label + PostHeight);
                DrawText(g, post.BlockName, new Drawing.RectangleF(0, 0, width, label));
            });
        }
        /// <summary>Inches; a panel without a size counts as 24 square, a round one (no height) as high as wide, a quarter turn swaps the two.</summary>
        private static Drawing.SizeF PanelSize(SignPanel panel)
        {
            float width = panel.Width > 0 ? panel.Width : 24f;
            float height = panel.Height > 0 ? panel.Height : width;
            // A quarter turn swaps the sides: 30 wide by 24 high at 90 or 270 becomes 24 by 30.
            // Any other angle keeps the sides as they are.
            return panel.PanelRotation == 90 || panel.PanelRotation == 270 ? new Drawing.SizeF(height, width) : new Drawing.SizeF(width, height);
        }
        private static float RowWidth(List<SignPanel> row)
        {
            // The widths plus a gap between each pair: 24 and 36 give 24 + 36 + 2 = 62.
            return row.Sum(p => PanelSize(p).Width) + Gap * (row.Count - 1);
        }
        /// <summary>The shape follows SignPanel.Area: "[Stop]" is an octagon, width only a circle, three sizes a triangle, else a rectangle.</summary>
        private static void DrawPanel(Drawing.Graphics g, Drawing.Pen pen, SignPanel panel, Drawing.RectangleF r)
        {
            // The shape tests use the panel's raw Width, Height and Bottom, not the rotated size.
            if (panel.PanelDescription == "[Stop]")
            {
                // The corner cut gives eight equal sides on a square: for a width of 30, a is
                // about 4.39, leaving a straight top edge of about 21.2.
                float a = r.Width * (2f - (float)Math.Sqrt(2.0)) / 2f;
                Drawing.PointF[] octagon =
                {
                    new Drawing.PointF(r.Left + a, r.Top), new Drawing.PointF(r.Right - a, r.Top), new Drawing.PointF(r.Right, r.Top + a), new Drawing.PointF(r.Right, r.Bottom - a),
                    new Drawing.PointF(r.Right - a, r.Bottom), new Drawing.PointF(r.Left + a, r.Bottom), new Drawing.PointF(r.Left, r.Bottom - a), new Drawing.PointF(r.Left, r.Top + a),
                };
                g.FillPolygon(Drawing.Brushes.White, octagon);
                g.DrawPolygon(pen, octagon);
            }
            else if (panel.Width != 0 && panel.Height == 0 && panel.Bottom == 0)
            {
                g.FillEllipse(Drawing.Brushes.White, r);
                g.DrawEllipse(pen, r);
            }
            else if (panel.Width != 0 && panel.Height != 0 && panel.Bottom != 0)
            {
                // The base runs along the bottom edge and the apex sits at the top centre.
                Drawing.PointF[] triangle = { new Drawing.PointF(r.Left, r.Bottom), new Drawing.PointF(r.Right, r.Bottom), new Drawing.PointF(r.Left + r.Width / 2, r.Top) };
                g.FillPolygon(Drawing.Brushes.White, triangle);
                g.DrawPolygon(pen, triangle);
            }
            else
            {
                g.FillRectangle(Drawing.Brushes.White, r);
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            }
            DrawText(g, panel.PanelName, r);
        }
        private static void DrawText(Drawing.Graphics g, string text, Drawing.RectangleF r)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The size is in drawing units, which are inches under the scale transform. It is a
            // third of the height or the width per character (with at least 3 characters assumed),
            // whichever is smaller, and never below 1. A 36 by 24 box with a 6-letter name gets
            // min(8, 6) = 6.
            using (Drawing.Font font = new Drawing.Font(Drawing.FontFamily.GenericSansSerif, Math.Max(1f, Math.Min(r.Height / 3f, r.Width / Math.Max(3, text.Length))), Drawing.GraphicsUnit.Pixel))
            using (Drawing.StringFormat format = new Drawing.StringFormat { Alignment = Drawing.StringAlignment.Center, LineAlignment = Drawing.StringAlignment.Center })
            {
                g.DrawString(text, font, Drawing.Brushes.Black, r, format);
            }
        }
        /// <summary>Draws in inches onto a white PNG whose longer side is about 200 pixels and loads it as a frozen BitmapImage.</summary>
        private static BitmapImage Render(float width, float height, Action<Drawing.Graphics, Drawing.Pen> draw)
        {
            const int margin = 10;
            // The longer side is scaled to 180 pixels, and the margin on each side brings it to
            // 200. A 62 by 30 drawing gives a scale of about 2.90 and a 200 by 108 bitmap. Max(1,
            // …) keeps a zero size from dividing by zero.
            float scale = 180f / Math.Max(1f, Math.Max(width, height));
            using (Drawing.Bitmap bitmap = new Drawing.Bitmap((int)Math.Ceiling(width * scale) + 2 * margin, (int)Math.Ceiling(height * scale) + 2 * margin))
            using (Drawing.Graphics g = Drawing.Graphics.FromImage(bitmap))
            using (Drawing.Pen pen = new Drawing.Pen(Drawing.Color.Black, 1f / scale))
            {
                g.Clear(Drawing.Color.White);
                g.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The translation comes before the scale, so the margin stays in pixels rather
                // than inches.
                g.TranslateTransform(margin, margin);
                g.ScaleTransform(scale, scale);
                draw(g, pen);
                MemoryStream stream = new MemoryStream();
                bitmap.Save(stream, Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, and Freeze then makes the image
                // usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}

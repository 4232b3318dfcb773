/*
 * Rasterises a string into a texture and records where the texture sits relative to the text
 * origin. Each string overload builds a GraphicsPath from the text and sizes a 32-bit ARGB bitmap
 * to the path's bounds plus a margin. It strokes and fills the path there, copies the pixels row
 * by row into a newly locked texture, and fills in the metrics. The rectangle overload lays the
 * text out in a box and records no advance.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using ALREVIK;
using Graphics = ALREVIK.Graphics;

namespace Dalrilin {
	public class CharTexture : ManagedTexture {
		private GlyphMetrics metrics;

		private CharTexture() : base(null, 0, 0) {}

		private CharTexture(Graphics g, int width, int height) : base(g, width, height) {}

		public static unsafe CharTexture Create(Graphics g, string s, System.Drawing.Font font, Pen pen, Brush brush) {
			// Margin for the outline: the pen width plus one on each side, or none when there is
			// no pen.
			float f = (pen != null) ? (pen.Width + 1f) : 0f;
			StringFormat sf = StringFormat.GenericTypographic;
			GraphicsPath path = new GraphicsPath();
			path.FillMode = FillMode.Winding;
			path.AddString(s, font.FontFamily, (int)font.Style, font.SizeInPoints, PointF.Empty, sf);
			RectangleF rectF = path.GetBounds();
			rectF.Inflate(f, f);
			// Example: bounds (1.5, 3.2, 20.3, 30.1) with a 5-wide pen inflate by 6 to (-4.5,
			// -2.8, 32.3, 42.1). These truncate to (-4, -2, 32, 42), and the two added below give
			// a 34x44 bitmap.
			Rectangle charRect = Rectangle.Truncate(rectF);

			charRect.Width += 2;
			charRect.Height += 2;
			SizeF size;

			Bitmap image = new Bitmap(charRect.Width, charRect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			System.Drawing.Graphics gra = System.Drawing.Graphics.FromImage(image);
			try {
				gra.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
				gra.SmoothingMode = SmoothingMode.AntiAlias;
				gra.PageUnit = GraphicsUnit.Point;
				// The string is measured while the page unit is points, so CellIncX and CellIncY
				// are in points. The unit goes back to pixels before drawing.
				size = gra.MeasureString(s, font, PointF.Empty, sf);
				gra.PageUnit = GraphicsUnit.Pixel;
				Matrix matrix = new Matrix();
				// Moving the path by minus the bounds' corner puts it at the bitmap's top-left.
				// That corner is kept in OffsetX and OffsetY.
				matrix.Translate(-charRect.X, -charRect.Y);
				path.Transform(matrix);
				if(pen != null) {
					// Stroking before filling lets the fill cover the inner half of the outline,
					// which leaves the outer half as a border.
					gra.DrawPath(pen, path);
				}
				if (brush != null) {
					gra.FillPath(brush, path);
				}
			} finally {
				if(gra != null) gra.Dispose();
			}

			CharTexture t = new CharTexture(g, charRect.Width, charRect.Height);
			int pitch = 0;
			int[] buffer = t.Lock(out pitch);

			System.Drawing.Imaging.BitmapData data = image.LockBits(t.Rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			byte* pScan0 = (byte*)data.Scan0;
			int stride = data.Stride;
			for(int y = 0; y < charRect.Height; y++) {
				// Stride is in bytes, so each row pointer is found from the byte base. Pitch
				// indexes the int buffer, one int per pixel.
				int* p = (int*)(pScan0 + y * stride);
				for(int x = 0; x < charRect.Width; x++) {
					buffer[x + y * pitch] = p[x];
				}
			}
			image.UnlockBits(data);
			t.Unlock();
			image.Dispose();
			path.Dispose();

			t.metrics.OffsetX = charRect.X;
			t.metrics.OffsetY = charRect.Y;
			t.metrics.CellIncX = size.Width;
			t.metrics.CellIncY = size.Height;

			return t;
		}

		public static CharTexture Create(Graphics g, char c, System.Drawing.Font font, Pen pen, Brush brush) {
			return Create(g, c.ToString(), font, pen, brush);
		}

		public static unsafe CharTexture Create(Graphics g, string s, System.Drawing.Font font, Pen pen, Brush brush, Rectangle rectangle) {
			float f = (pen != null) ? (pen.Width + 1f) : 0f;
			StringFormat sf = StringFormat.GenericTypographic;
			GraphicsPath path = new GraphicsPath();
			path.FillMode = FillMode.Winding;
			// The layout box starts at 0,0 with the caller's width and height, so the text is laid
			// out within that size. The box's X and Y are added to the offsets afterwards instead.
			path.AddString(s, font.FontFamily, (int)font.Style, font.SizeInPoints, new Rectangle(0, 0, rectangle.Width, rectangle.Height), sf);
			RectangleF rectF = path.GetBounds();
			rectF.Inflate(f, f);
			Rectangle charRect = Rectangle.Truncate(rectF);

			charRect.Width += 2;
			charRect.Height += 2;

			Bitmap image = new Bitmap(charRect.Width, charRect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			System.Drawing.Graphics gra = System.Drawing.Graphics.FromImage(image);
			try {
				gra.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
				gra.SmoothingMode = SmoothingMode.AntiAlias;
				gra.PageUnit = GraphicsUnit.Pixel;
				Matrix matrix = new Matrix();
				matrix.Translate(-charRect.X, -charRect.Y);
				path.Transform(matrix);
				if (pen != null) {
					gra.DrawPath(pen, path);
				}
				if (brush != null) {
					gra.FillPath(brush, path);
				}
			} finally {
				if (gra != null) gra.Dispose();
			}

			CharTexture t = new CharTexture(g, charRect.Width, charRect.Height);
			int pitch = 0;
			int[] buffer = t.Lock(out pitch);

			System.Drawing.Imaging.BitmapData data = image.LockBits(t.Rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			byte* pScan0 = (byte*)data.Scan0;
			int stride = data.Stride;
			for (int y = 0; y < charRect.Height; y++) {
				int* p = (int*)(pScan0 + y * stride);
				for (int x = 0; x < charRect.Width; x++) {
					buffer[x + y * pitch] = p[x];
				}
			}
			image.UnlockBits(data);
			t.Unlock();
			image.Dispose();
			path.Dispose();

			t.metrics.OffsetX = charRect.X + rectangle.X;
			t.metrics.OffsetY = charRect.Y + rectangle.Y;
			t.metrics.CellIncX = 0;
			t.metrics.CellIncY = 0;

			return t;
		}

		public GlyphMetrics Metrics {
			get { return this.metrics; }
		}
	}
}

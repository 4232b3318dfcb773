using System;
using System.Drawing;
using ALREVIK;
using Graphics = ALREVIK.Graphics;

namespace Dalrilin {
	/// <summary>
	/// A picture with its id. Owns its texture, so disposing an Image disposes the texture too.
	/// </summary>
	class Image : Item {
		public Image(ushort id, Texture texture) : base(id, texture) {}
	}

	/// <summary>
	/// One picture layer. Display changes the picture with an effect; the box is Busy until the
	/// effect is done, and Stop after. Speed is the part of the effect done per update, and 0
	/// finishes it at the next update.
	/// </summary>
	class ImageBox : Control {
		private bool enabled = true;
		private Rectangle rectangle;
		private float speed;
		private float progress = 1f;
		private ImageBoxEffect effect;
		private Image image;
		private Point position;
		private Image old_image;
		private Point old_position;

		private ImageBox() {}

		public ImageBox(Rectangle rectangle) {
			this.rectangle = rectangle;
		}

		/// <summary>
		/// Shows image at screen position x, y; null clears the layer. Fade fades the old picture
		/// out as the new one fades in; the wipes uncover the new picture across the box from the
		/// right (WipeToLeft) or from the left (WipeToRight).
		/// </summary>
		public void Display(Image image, int x, int y, ImageBoxEffect effect) {
			this.old_image = this.image;
			this.old_position = this.position;
			this.image = image;
			this.position = new Point(x, y);
			this.effect = effect;
			this.progress = 0f;
			this.State = ControlState.Busy;
			if(effect == ImageBoxEffect.None) this.Finish();
		}

		private void Finish() {
			this.progress = 1f;
			this.old_image = null;
			this.State = ControlState.Stop;
		}

		public override void Update(Input i, long elapsed) {
			base.Update(i, elapsed);
			if(this.State != ControlState.Busy) return;
			this.progress += this.speed;
			if(this.speed <= 0f || this.progress >= 1f) this.Finish();
		}

		public override void Render(Graphics g, long elapsed) {
			base.Render(g, elapsed);
			int left = this.rectangle.Left, right = this.rectangle.Right;
			switch(this.effect) {
			case ImageBoxEffect.Fade:
				Draw(g, this.old_image, this.old_position, left, right, 1f - this.progress);
				Draw(g, this.image, this.position, left, right, this.progress);
				break;
			case ImageBoxEffect.WipeToLeft: {
				int edge = right - (int)(this.rectangle.Width * this.progress);
				Draw(g, this.old_image, this.old_position, left, edge, 1f);
				Draw(g, this.image, this.position, edge, right, 1f);
			} break;
			case ImageBoxEffect.WipeToRight: {
				int edge = left + (int)(this.rectangle.Width * this.progress);
				Draw(g, this.image, this.position, left, edge, 1f);
				Draw(g, this.old_image, this.old_position, edge, right, 1f);
			} break;
			default:
				Draw(g, this.image, this.position, left, right, 1f);
				break;
			}
		}

		/// <summary>
		/// Draws the columns of the picture that lie between the screen x left and right.
		/// </summary>
		private static void Draw(Graphics g, Image image, Point p, int left, int right, float alpha) {
			if(image == null) return;
			Texture t = image.Texture;
			int from = Math.Max(left, p.X), to = Math.Min(right, p.X + t.Width);
			if(to <= from) return;
			int a = (int)(255 * Math.Min(1f, alpha));
			g.DrawTexture(t, new Rectangle(from - p.X, 0, to - from, t.Height), 0f, 0f, 1f, 0f, from, p.Y, a << 24 | 0xffffff);
		}

		public float Speed {
			get { return this.speed; }
			set { this.speed = value; }
		}

		public Image Image {
			get { return this.image; }
		}

		public Point ImagePosition {
			get { return this.position; }
		}

		public override bool Enabled {
			get { return this.enabled; }
			set { this.enabled = value; }
		}

		public override Rectangle Rectangle {
			get { return this.rectangle; }
		}
	}
}

/*
 * Draws a clickable rectangle with one of three textures picked from mouse state. The mouse
 * overrides set the down and hover flags, and ButtonState combines them. Render uses that state to
 * index Textures and stretches the chosen texture over the rectangle.
 */
using System.Windows.Forms;
using System.Drawing;
using ALREVIK;
using Graphics = ALREVIK.Graphics;

namespace Dalrilin {
	public class Button : Control {
		private Rectangle rect;
		private bool enabled;
		private bool down;
		private bool hover;
		private Texture[] textures = new Texture[3];
		private int mask = 0xffffff | (0xff << 24);

		private Button() {}

		public Button(Rectangle rectangle, Texture up, Texture down, Texture hover) {
			this.CanClick = true;
			this.rect = rectangle;
			this.Textures[0] = up;
			this.Textures[1] = down;
			this.Textures[2] = hover;
			this.enabled = true;
		}

		public override void MouseDown(MouseEventArgs e) {
			base.MouseDown(e);
			if(e.Button == MouseButtons.Left) {
				this.down = true;
			}
		}

		public override void MouseUp(MouseEventArgs e) {
			base.MouseUp(e);
			if (e.Button == MouseButtons.Left) {
				this.down = false;
			}
		}

		public override void MouseEnter(MouseEventArgs e) {
			base.MouseEnter(e);
			this.hover = true;
		}

		public override void MouseLeave(MouseEventArgs e) {
			base.MouseLeave(e);
			this.hover = false;
		}

		public override void Render(Graphics g, long elapsed) {
			base.Render(g, elapsed);
			if(this.Textures != null) {
				// The enum value is used as the array index, so it must match the slots the
				// constructor fills: 0 up, 1 down, 2 hover.
				Texture t = this.Textures[(int)this.ButtonState];
				if(t != null) {
					// The scale stretches the texture over the button: a 200x50 button with a
					// 100x25 texture draws at 2 by 2.
					g.DrawTexture(t, t.Rect, 0f, 0f, (float)this.Width / t.Width, (float)this.Height / t.Height, 0f, this.Left, this.Top, this.Mask);
				}
			}
		}
		
		public override Rectangle Rectangle {
			get { return this.rect; }
		}

		public int Left {
			get { return this.rect.Left; }
		}

		public int Top {
			get { return this.rect.Top; }
		}

		public int X {
			get { return this.rect.X; }
			set { this.rect.X = value; }
		}

		public int Y {
			get { return this.rect.Y; }
			set { this.rect.Y = value; }
		}

		public int Width {
			get { return this.rect.Width; }
			set { this.rect.Width = value; }
		}

		public int Height {
			get { return this.rect.Height; }
			set { this.rect.Height = value; }
		}

		public override bool Enabled {
			get { return this.enabled; }
			set {
				this.enabled = value;
				// Clearing hover makes ButtonState report Up while the button is disabled.
				if(!value) this.hover = false;
			}
		}

		public Texture[] Textures {
			get { return this.textures; }
		}

		public int Mask {
			get { return this.mask; }
			set { this.mask = value; }
		}

		public ButtonState ButtonState {
			get {
				// Down shows only while the pointer is over the button. Pressed and moved off
				// shows Up, and moving back over while still pressed shows Down again.
				if(this.hover) {
					if (this.down) {
						return ButtonState.Down;
					} else {
						return ButtonState.Hover;
					}
				}
				return ButtonState.Up;
			}
		}
	}
}

using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ALREVIK;
using Graphics = ALREVIK.Graphics;

namespace Dalrilin {
	/// <summary>
	/// Base of the scene's widgets. Each virtual mouse method raises the event of the same name.
	/// </summary>
	public abstract class Control {
		public event MouseEventHandler OnMouseDown;
		public event MouseEventHandler OnMouseUp;
		public event MouseEventHandler OnMouseMove;
		public event MouseEventHandler OnMouseEnter;
		public event MouseEventHandler OnMouseLeave;
		public event MouseEventHandler OnMouseClick;
		public event ControlRenderEventHandler OnRender;

		/// <summary>
		/// Only controls that can be clicked receive mouse events from the ControlEventManager.
		/// </summary>
		public bool CanClick { get; protected set; }

		public ControlState State { get; protected set; }

		public abstract Rectangle Rectangle { get; }

		public abstract bool Enabled { get; set; }

		public virtual void MouseDown(MouseEventArgs e) {
			if(this.OnMouseDown != null) this.OnMouseDown(this, e);
		}

		public virtual void MouseUp(MouseEventArgs e) {
			if(this.OnMouseUp != null) this.OnMouseUp(this, e);
		}

		public virtual void MouseMove(MouseEventArgs e) {
			if(this.OnMouseMove != null) this.OnMouseMove(this, e);
		}

		public virtual void MouseEnter(MouseEventArgs e) {
			if(this.OnMouseEnter != null) this.OnMouseEnter(this, e);
		}

		public virtual void MouseLeave(MouseEventArgs e) {
			if(this.OnMouseLeave != null) this.OnMouseLeave(this, e);
		}

		public virtual void MouseClick(MouseEventArgs e) {
			if(this.OnMouseClick != null) this.OnMouseClick(this, e);
		}

		public virtual void Update(Input i, long elapsed) {}

		public virtual void Render(Graphics g, long elapsed) {
			if(this.OnRender != null) this.OnRender(this, g, elapsed);
		}
	}

	/// <summary>
	/// Updates and renders the enabled controls in the order they were added, and hands each
	/// mouse event to the topmost (last added) enabled, clickable control under the pointer.
	/// </summary>
	class ControlEventManager {
		private List<Control> controls = new List<Control>();
		private Control hover;
		private Control pressed;

		public void Add(Control control) {
			this.controls.Add(control);
		}

		public void Update(Input i, long elapsed) {
			foreach(Control c in this.controls) {
				if(c.Enabled) c.Update(i, elapsed);
			}
		}

		public void Render(Graphics g, long elapsed) {
			foreach(Control c in this.controls) {
				if(c.Enabled) c.Render(g, elapsed);
			}
		}

		/// <summary>
		/// Finds the control under the pointer, with MouseLeave and MouseEnter when it changes.
		/// </summary>
		private Control Track(MouseEventArgs e) {
			Control target = null;
			for(int i = this.controls.Count - 1; i >= 0; i--) {
				Control c = this.controls[i];
				if(c.Enabled && c.CanClick && c.Rectangle.Contains(e.Location)) {
					target = c;
					break;
				}
			}
			if(target != this.hover) {
				if(this.hover != null) this.hover.MouseLeave(e);
				this.hover = target;
				if(target != null) target.MouseEnter(e);
			}
			return target;
		}

		public void MouseMove(MouseEventArgs e) {
			Control c = this.Track(e);
			if(c != null) c.MouseMove(e);
		}

		public void MouseDown(MouseEventArgs e) {
			Control c = this.Track(e);
			if(c == null) return;
			if(e.Button == MouseButtons.Left) this.pressed = c;
			c.MouseDown(e);
		}

		/// <summary>
		/// A left button that goes down and up on the same control clicks it.
		/// </summary>
		public void MouseUp(MouseEventArgs e) {
			Control c = this.Track(e);
			Control p = this.pressed;
			if(e.Button == MouseButtons.Left) this.pressed = null;
			if(c == null) return;
			c.MouseUp(e);
			if(e.Button == MouseButtons.Left && c == p) c.MouseClick(e);
		}
	}
}

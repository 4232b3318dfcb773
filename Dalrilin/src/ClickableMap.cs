using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Dalrilin {
	/// <summary>
	/// A search map: one region number per pixel (0 for none), a target for each region, and the
	/// targets of back, left and right (negative for none).
	/// </summary>
	class ClickableMap {
		private int width;
		private int height;
		private byte[] map;
		private Dalrilin game;
		private Dictionary<byte, long> targets = new Dictionary<byte, long>();
		private Dictionary<byte, ushort> variables = new Dictionary<byte, ushort>();

		public ClickableMap(int width, int height, byte[] map, Dalrilin game) {
			this.width = width;
			this.height = height;
			this.map = map;
			this.game = game;
		}

		/// <summary>
		/// With variable id 0 the region always counts; otherwise only while that variable of
		/// the game is non-zero.
		/// </summary>
		public void AddBranch(byte region, long target, ushort variable) {
			this.targets[region] = target;
			this.variables[region] = variable;
		}

		/// <summary>
		/// The region at the pixel if it counts, else 0.
		/// </summary>
		public byte GetRegion(int x, int y) {
			if(x < 0 || y < 0 || x >= this.width || y >= this.height) return 0;
			byte r = this.map[y * this.width + x];
			ushort v;
			if(r == 0 || !this.variables.TryGetValue(r, out v)) return 0;
			return (v == 0 || this.game.GetVariable(v) != 0) ? r : (byte)0;
		}

		public long GetTarget(byte region) {
			return this.targets[region];
		}

		public long Back { get; set; }

		public long Left { get; set; }

		public long Right { get; set; }
	}

	/// <summary>
	/// Shows no picture of its own: it waits (Busy) for a click on a counting region of its map,
	/// then stops with that region's target as Destination. Enabled only while it has a map.
	/// </summary>
	class ClickableMapBox : Control {
		private bool enabled;
		private Rectangle rectangle;
		private ClickableMap map;
		private Point pointer;
		private bool inside;
		private long destination;

		private ClickableMapBox() {}

		public ClickableMapBox(Rectangle rectangle) {
			this.CanClick = true;
			this.rectangle = rectangle;
		}

		public void SetMap(ClickableMap map) {
			this.map = map;
			this.enabled = true;
			this.State = ControlState.Busy;
		}

		public void UnsetMap() {
			this.map = null;
			this.enabled = false;
			this.State = ControlState.Stop;
		}

		public override void MouseEnter(MouseEventArgs e) {
			this.Point(e);
			base.MouseEnter(e);
		}

		public override void MouseMove(MouseEventArgs e) {
			this.Point(e);
			base.MouseMove(e);
		}

		public override void MouseLeave(MouseEventArgs e) {
			this.inside = false;
			base.MouseLeave(e);
		}

		public override void MouseClick(MouseEventArgs e) {
			this.Point(e);
			base.MouseClick(e);
			byte v = this.Value;
			if(this.State == ControlState.Busy && v != 0) {
				this.destination = this.map.GetTarget(v);
				this.State = ControlState.Stop;
			}
		}

		private void Point(MouseEventArgs e) {
			this.pointer = e.Location;
			this.inside = true;
		}

		public ClickableMap Map {
			get { return this.map; }
		}

		/// <summary>
		/// The counting region under the pointer, else 0.
		/// </summary>
		public byte Value {
			get {
				if(this.map == null || !this.inside) return 0;
				return this.map.GetRegion(this.pointer.X - this.rectangle.X, this.pointer.Y - this.rectangle.Y);
			}
		}

		public long Destination {
			get { return this.destination; }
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

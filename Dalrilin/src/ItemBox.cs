/*
 * A clickable rectangle with an id that can hold one Item. It does not dispose the item it holds.
 */
using System.Windows.Forms;
using System.Drawing;
using ALREVIK;

namespace Dalrilin {
	class ItemBox : Control {
		/// <summary>
		/// Starts false, since the constructor never sets it, unlike Button.
		/// </summary>
		private bool enabled;
		private ushort id;
		private Rectangle rectangle;
		private Item item;

		private ItemBox() {}

		public ItemBox(ushort id, Rectangle rectangle) {
			this.CanClick = true;
			this.id = id;
			this.rectangle = rectangle;
		}

		public override bool Enabled {
			get { return this.enabled; }
			set { this.enabled = value; }
		}

		public override Rectangle Rectangle {
			get { return this.rectangle; }
		}

		public ushort Id {
			get { return this.id; }
		}

		public Item Item {
			get { return this.item; }
			set { this.item = value; }
		}
	}
}

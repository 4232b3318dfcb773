/*
 * Pairs a numeric id with a texture that the item owns, and Dispose releases that texture when one
 * is present.
 */
using System;
using ALREVIK;

namespace Dalrilin {
	class Item : IDisposable {
		private ushort id;
		private Texture texture;

		private Item() {}

		public Item(ushort id, Texture texture) {
			this.id = id;
			this.texture = texture;
		}

		public void Dispose() {
			if(this.texture != null) this.texture.Dispose();
		}

		public ushort Id {
			get { return this.id; }
		}

		public Texture Texture {
			get { return this.texture; }
		}
	}
}

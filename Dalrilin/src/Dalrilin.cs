using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ALREVIK;
using Graphics = ALREVIK.Graphics;

namespace Dalrilin {
	/// <summary>
	/// The game: an 800x600 window that runs one scene at a time, 30 updates a second, starting
	/// with the title.
	/// </summary>
	class Dalrilin : Game {
		public static readonly Rectangle RECT = new Rectangle(0, 0, 800, 600);

		/// <summary>
		/// The script's variables; GetVariable gives 0 for one that was never set.
		/// </summary>
		public Dictionary<ushort, int> variables = new Dictionary<ushort, int>();
		/// <summary>
		/// The chapter file named on the command line; MainScene runs script.bin without one.
		/// </summary>
		public string chapter_file;

		private Scene scene;
		private bool exit;
		private System.Drawing.Font font;

		[STAThread]
		static void Main(string[] args) {
			using(Dalrilin game = new Dalrilin()) {
				if(args.Length > 0) game.chapter_file = args[0];
				game.Run();
			}
		}

		public Dalrilin() : base(RECT.Width, RECT.Height, true) {
			this.UpdateInterval = 1000000 / 30;
			// Two lines of this size with MainScene's 10-pixel spacing fit its 60-pixel text area.
			this.font = new System.Drawing.Font("ＭＳ ゴシック", 16f, FontStyle.Regular);
			this.Form.MouseMove += (s, e) => { if(this.scene.Loaded) this.scene.OnMouseMove(s, e); };
			this.Form.MouseDown += (s, e) => { if(this.scene.Loaded) this.scene.OnMouseDown(s, e); };
			this.Form.MouseUp += (s, e) => { if(this.scene.Loaded) this.scene.OnMouseUp(s, e); };
			this.Form.KeyDown += (s, e) => { if(this.scene.Loaded) this.scene.OnKeyDown(s, e); };
			this.Form.KeyUp += (s, e) => { if(this.scene.Loaded) this.scene.OnKeyUp(s, e); };
			this.Switch(new StartScene());
		}

		/// <summary>
		/// Disposes the current scene; the new one is loaded before its first update.
		/// </summary>
		public void Switch(Scene scene) {
			scene.Game = this;
			if(this.scene != null) this.scene.Dispose();
			this.scene = scene;
		}

		/// <summary>
		/// Ends the game loop at the end of this update.
		/// </summary>
		public void Exit() {
			this.exit = true;
		}

		public int GetVariable(ushort id) {
			int value;
			return this.variables.TryGetValue(id, out value) ? value : 0;
		}

		protected override void Init(Graphics g, Input i) {}

		protected override bool Update(Input i, long elapsed) {
			if(!this.scene.Loaded) this.scene.Load();
			this.scene.Update(i, elapsed);
			return !this.exit;
		}

		protected override void Render(Graphics g, long elapsed) {
			if(this.scene.Loaded) this.scene.Render(g, elapsed);
		}

		protected override void Release() {
			this.scene.Release();
		}

		protected override void Restore(Graphics g) {
			this.scene.Restore(g);
		}

		public Assembly Assembly {
			get { return typeof(Dalrilin).Assembly; }
		}

		public System.Drawing.Font Font {
			get { return this.font; }
		}

		/// <summary>
		/// The encoding of the script and save files.
		/// </summary>
		public Encoding Encoding {
			get { return Encoding.GetEncoding("shift_jis"); }
		}
	}
}

/*
 * Shows the closing credits as a scrolling column of pre-rendered text lines, then fades them out
 * and returns to the title scene. Load renders every line once into a CharTexture. Update starts
 * the music on its first call and advances the scroll offset. Render draws only the rows between
 * that offset and the bottom of the screen. Holding Space speeds the scroll eightfold, and Escape
 * ends the game on the next update.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using ALREVIK;
using Graphics = ALREVIK.Graphics;

namespace Dalrilin {
	class EndScene : Scene {
		private const int LINE_HEIGHT = 30;
		private const float SCROLL_SPEED = 17.9f;
		/// <summary>
		/// Scroll is where the screen's top falls in the column of 30-pixel rows. At -630, row 0 is
		/// drawn at y 630. At 1290, where the fade begins, the last of the 54 rows, index 53, sits
		/// at y 300.
		/// </summary>
		private const float SCROLL_START_POSITION = -630f;
		private const float SCROLL_END_POSITION = 1290f;

		private List<CharTexture> list = new List<CharTexture>();
		private float scroll = SCROLL_START_POSITION;
		private float scroll_speed = SCROLL_SPEED;
		private byte alpha = 255;
		private bool exit;
		private SoundPlayer bgm;
		private bool bgm_started;

		public override void Load() {
			Graphics g = Game.GetGraphics();
			using (SolidBrush backBrush = new SolidBrush(Color.Black)) {
				using (Pen frontPen = new Pen(Color.White, 5f)) {
					// Each entry fills one LINE_HEIGHT row by its index, in this order. The white
					// 5-wide pen drawn under the black fill gives each line a white border around
					// black letters.
					list.Add(CharTexture.Create(g, "ESCAPE 2", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "企画 & シナリオ", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "ミカゲ", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "プログラミング & スクリプト", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "Kestrel", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "キャラクター素材", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "きまぐれアフター 様", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "さてと・・・最近どんな感じ？ 様", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "BGM素材", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "魔王魂 様", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "SE素材", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "魔王魂 様", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "ポケットサウンド 様", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "3Dモデル", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "Google3Dギャラリーより（自作含む）", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "EDテーマ", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "Trial & Error 様", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "「ほし☆うた」", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "作詞：青葉 しずく", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "作曲：橘 耕平", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "ボーカル：水瀬 りん", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "", Game.Font, frontPen, backBrush));
					list.Add(CharTexture.Create(g, "THANK　YOU　FOR　PLAYING　！", Game.Font, frontPen, backBrush));
				}
			}
			bgm = new SoundPlayer();
			Loaded = true;
		}

		public override void Dispose() {
			foreach (CharTexture t in list) {
				if (t != null) t.Dispose();
			}
			if (bgm != null) bgm.Dispose();
		}

		public override void Update(Input input, long elapsed) {
			if(!bgm_started) {
				// The music is opened and started on the first update rather than in Load, and
				// bgm_started keeps it from restarting.
				bgm.Open("sound/staffcredit.mp3");
				bgm.Play(false);
				bgm_started = true;
			}
			if (scroll < SCROLL_END_POSITION) {
				// Speed is per 1,000,000 units of elapsed: an elapsed of 16,000 adds 17.9 * 16000
				// / 1e6 = 0.2864.
				scroll += scroll_speed * elapsed / 1e6f;
			} else {
				// Alpha drops by 2 per update from 255 through the odd numbers down to 1, and the
				// check before subtracting keeps the byte from wrapping. The 128th update after
				// scrolling ends sets 0, clears Game.variables and returns to the title.
				if(alpha > 1) {
					alpha -= 2;
				} else {
					alpha = 0;
					Game.variables.Clear();
					Game.Switch(new StartScene());
				}
			}
			// Escape only sets a flag, so the exit happens here on the next update.
			if(exit) Game.Exit();
		}

		public override void Render(Graphics g, long elapsed) {
			g.Clear(Color.Black.ToArgb());
			g.Begin();
			// First row worth drawing. For example, scroll 45 gives i = 1 and v = 30 - 45 = -15,
			// so row 1 starts partly above the top. A negative scroll gives a negative index,
			// which is clamped to 0.
			int i = (int)(scroll / LINE_HEIGHT);
			if(i < 0) i = 0;
			while(i < list.Count) {
				float v = i * LINE_HEIGHT - scroll;
				// Rows are in top-to-bottom order, so the first one below the screen ends the
				// loop.
				if(v > Dalrilin.RECT.Height) break;
				CharTexture t = list[i++];
				// Centres the line horizontally, using integer division.
				float u = (Dalrilin.RECT.Width - t.Width) / 2;
				g.DrawTexture(t, u, v, alpha << 24 | 0xffffff);
			}
			g.End();
			g.Present();
		}

		public override void Restore(Graphics g) {}

		public override void Release() {}

		public override void OnMouseMove(object sender, MouseEventArgs e) {}

		public override void OnMouseDown(object sender, MouseEventArgs e) {}

		public override void OnMouseUp(object sender, MouseEventArgs e) {}

		public override void OnKeyDown(object sender, KeyEventArgs e) {
			switch (e.KeyCode) {
				case Keys.Space: {
					// Holding Space scrolls at 143.2 per million units, and releasing it in
					// OnKeyUp restores 17.9.
					scroll_speed = SCROLL_SPEED * 8;
				} break;
				case Keys.Escape: {
					exit = true;
				} break;
			}
		}

		public override void OnKeyUp(object sender, KeyEventArgs e) {
			switch (e.KeyCode) {
				case Keys.Space: {
					scroll_speed = SCROLL_SPEED;
				} break;
			}
		}
	}
}

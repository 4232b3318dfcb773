/*
 * Runs the title screen as a state machine: a splash image fades in and out, the sky background
 * fades in, and then the title and start button appear. Load builds the textures and registers the
 * background, title and button with a ControlEventManager, which the mouse handlers and each
 * update feed. In the Title state, the S key or a click on the button starts a new game and L
 * loads a saved one. Escape in any state ends the game, and Space skips the intro.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ALREVIK;
using Graphics = ALREVIK.Graphics;

namespace Dalrilin {
	class StartScene : Scene {
		private enum State {
			SplashIn,
			SplashOut,
			TitleIn,
			Title,
			Start,
			Load,
			Exit,
		}

		private const int TITLE_LEFT = 175;
		private const int TITLE_TOP = 200;

		private Image t_splash;
		private Image t_sky;
		private Image t_title;
		private ManagedTexture t_newgame;
		private ManagedTexture t_newgame2;

		private ControlEventManager cem = new ControlEventManager();
		private ImageBox background;
		private ImageBox title;
		private Button b_start;

		/// <summary>
		/// Starts as SplashIn, the enum's first value, because Load never sets it.
		/// </summary>
		private State state;

		public override void Load() {
			try {
				Graphics g = Game.GetGraphics();
				t_sky = new Image(0, new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.sky.jpg"), 800, 600));
				t_splash = new Image(0, new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.splash.png"), 608, 232));
				t_title = new Image(0, new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.title.png"), 450, 60));
				t_newgame = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.gamestart1.png"), 200, 50);
				t_newgame2 = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.gamestart2.png"), 200, 50);
				
				this.background = new ImageBox(Dalrilin.RECT) { Speed = 0.02f };
				// The splash is centred: for the 608-wide image the left edge is (screen width -
				// 608) / 2.
				this.background.Display(t_splash, (Dalrilin.RECT.Width - t_splash.Texture.Width) / 2, (Dalrilin.RECT.Height - t_splash.Texture.Height) / 2, ImageBoxEffect.Fade);
				cem.Add(this.background);
				this.title = new ImageBox(new Rectangle(TITLE_LEFT, TITLE_TOP, 450, 60)) { Speed = 0 };
				cem.Add(this.title);
				this.b_start = new Button(new Rectangle(300, 350, 200, 50),
					t_newgame,
					t_newgame2,
					t_newgame2);
				// The button stays disabled until the title appears, either when the intro
				// finishes or when Space skips it.
				this.b_start.Enabled = false;
				this.b_start.OnMouseClick += this.OnStartButtonClick;
				cem.Add(this.b_start);
				Loaded = true;
			} catch (Exception e) {
				Dispose();
				throw e;
			}
		}

		public override void Update(Input input, long elapsed) {
			switch (state) {
				case State.SplashIn: {
					cem.Update(input, elapsed);
					// Each intro step waits for the background to finish its effect (state Stop)
					// before starting the next. Display(null) fades the splash out to nothing.
					if (this.background.State == ControlState.Stop) {
						this.background.Display(null, 0, 0, ImageBoxEffect.Fade);
						state = State.SplashOut;
					}
				} break;
				case State.SplashOut: {
					cem.Update(input, elapsed);
					if (this.background.State == ControlState.Stop) {
						this.background.Display(t_sky, 0, 0, ImageBoxEffect.Fade);
						state = State.TitleIn;
					}
				} break;
				case State.TitleIn: {
					cem.Update(input, elapsed);
					if (this.background.State == ControlState.Stop) {
						this.b_start.Enabled = true;
						this.title.Display(this.t_title, TITLE_LEFT, TITLE_TOP, ImageBoxEffect.None);
						state = State.Title;
					}
				} break;
				case State.Title: {
					cem.Update(input, elapsed);
				} break;
				case State.Start: {
					// A click or the S key only changes the state, and the scene switch happens
					// here on the next update.
					cem.Update(input, elapsed);
					MainScene scene = new MainScene();
					Game.Switch(scene);
				}
				break;
				case State.Exit: {
					// Escape reaches this from any state, including during the intro.
					Game.Exit();
				} break;
				case State.Load: {
					// Without a saved game the title stays as it is.
					MainScene scene = MainScene.LoadFromFile();
					if (scene != null) {
						Game.Switch(scene);
					} else {
						state = State.Title;
					}
				} break;
			}
		}

		public override void Render(Graphics g, long elapsed) {
			g.Clear(Color.Black.ToArgb());
			g.Begin();
			cem.Render(g, elapsed);
			g.End();
			g.Present();
		}

		public override void Restore(Graphics g) {}

		public override void Release() {}

		public override void Dispose() {
			if (this.t_sky != null) this.t_sky.Dispose();
			if (this.t_splash != null) this.t_splash.Dispose();
			if (this.t_title != null) this.t_title.Dispose();
			if (this.t_newgame != null) this.t_newgame.Dispose();
			if (this.t_newgame2 != null) this.t_newgame2.Dispose();
		}

		public override void OnMouseMove(object sender, MouseEventArgs e) {
			this.cem.MouseMove(e);
		}

		public override void OnMouseDown(object sender, MouseEventArgs e) {
			this.cem.MouseDown(e);
		}

		public override void OnMouseUp(object sender, MouseEventArgs e) {
			this.cem.MouseUp(e);
		}

		public override void OnKeyDown(object sender, KeyEventArgs e) {
			switch (e.KeyCode) {
				case Keys.Space: {
					if (state == State.SplashIn ||
							state == State.SplashOut ||
							state == State.TitleIn) {
						// Jumps straight to the end of the intro, the same result TitleIn reaches
						// when it finishes: both images are shown without effect and the button is
						// enabled.
						this.background.Display(this.t_sky, 0, 0, ImageBoxEffect.None);
						this.title.Display(this.t_title, TITLE_LEFT, TITLE_TOP, ImageBoxEffect.None);
						this.b_start.Enabled = true;
						state = State.Title;
					}
				} break;
				// L and S act only on the title screen, so pressing them during the intro does
				// nothing.
				case Keys.L: {
					if(state == State.Title) {
						state = State.Load;
					}
				} break;
				case Keys.S: {
					if(state == State.Title) {
						state = State.Start;
					}
				} break;
				case Keys.Escape: {
					state = State.Exit;
				} break;
			}
		}

		public override void OnKeyUp(object sender, KeyEventArgs e) {}

		private void OnStartButtonClick(object sender, MouseEventArgs e) {
			// Clicks outside the Title state are ignored, so a second click after Start is set
			// does nothing.
			if(state == State.Title) {
				state = State.Start;
			}
		}

		private void OnLoadButtonClick(object sender, MouseEventArgs e) {
			if(state == State.Title) {
				state = State.Load;
			}
		}
	}
}

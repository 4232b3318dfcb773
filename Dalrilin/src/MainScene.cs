/*
 * Runs the game's main scene as an interpreter over a binary script file. Load reads the item
 * images, layer images and clickable maps from the file header, builds the on-screen controls, and
 * leaves the reader at the first command. In the Novel state, each Update lets ExecuteScript run
 * commands until one needs screen time. The Search, Dialog, End and Exit states instead wait for
 * map or button clicks or a typed answer, or leave the scene. All controls share one event manager
 * that receives mouse input and renders them. A Mark command snapshots variables, layers, items
 * and the script position to memory and to a save file, which LoadData later restores.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ALREVIK;
using Graphics = ALREVIK.Graphics;
using Font = System.Drawing.Font;

namespace Dalrilin {
	/// <summary>
	/// ゲームのメインシーンを描写します。
	/// </summary>
	class MainScene: Scene {
		/// <summary>
		/// Update rate used to turn a Wait operand into a count of updates.
		/// </summary>
		private const int FPS = 30;
		/// <summary>
		/// Selects which input, update and render path runs; the scene starts in Novel, and
		/// ExecuteScript, Update and OnKeyDown move it between states.
		/// </summary>
		private enum State {
			Novel,
			Search,
			Dialog,
			End,
			Exit,
		}
		private State state = State.Novel;

		/// <summary>
		/// シーン開始時のスクリプトファイルへのパスを取得／設定します。
		/// </summary>
		internal string script_file = "";
		/// <summary>
		/// スクリプトファイルを取得します。
		/// </summary>
		private BinaryReader script_reader;
		/// <summary>
		/// スクリプトファイルのブックマークを取得します。
		/// </summary>
		private long bookmark;
		/// <summary>
		/// 各コマンドの待機時間をカウントします。
		/// </summary>
		private int wait_count = 0;

		/// <summary>
		/// Keyed by 1-based ids in the order Load reads them from the script header, so id 0 is
		/// free to mean "none" in save data.
		/// </summary>
		private Dictionary<ushort, Item> items = new Dictionary<ushort, Item>();
		private Dictionary<ushort, Image> images = new Dictionary<ushort, Image>();
		private Dictionary<ushort, ClickableMap> maps = new Dictionary<ushort,ClickableMap>();
		/// <summary>
		/// BGMの演奏に使用する要素を取得します。
		/// </summary>
		private SoundPlayer bgm;
		/// <summary>
		/// 効果音の演奏に使用する要素を取得します。
		/// </summary>
		private SoundPlayer[] se = new SoundPlayer[4];
		/// <summary>
		/// 背景、キャラクター等の画像要素を取得します。
		/// </summary>
		private ImageBox[] layers = new ImageBox[LAYER_COUNT];

		/// <summary>
		/// メインテキストボックスを取得します。
		/// </summary>
		private TextBox maintext;
		private TextBox speakertext;

		private ItemBox[] itemlist = new ItemBox[ITEM_COUNT];
		/// <summary>
		/// 選択アイテムを取得／設定します。
		/// </summary>
		private Item selected_item = null;

		/// <summary>
		/// 調査マップの識別番号を取得します。
		/// </summary>
		private ushort searchmap_id;
		/// <summary>
		/// 調査マップを取得します。
		/// </summary>
		private ClickableMapBox searchmap;

		private DialogForm dialogform;
		private TextBox dialogtext;


		/// <summary>
		/// カーソル位置がマップ上であれば<c>true</c>、そうでなければ<c>false</c>。
		/// </summary>
		private bool onmap;

		/// <summary>
		/// Every control is added here in Load; mouse events and the Novel, Search and Dialog
		/// updates and renders go through it.
		/// </summary>
		private ControlEventManager cem = new ControlEventManager();

		const int WIDTH = 800;
		const int HEIGHT = 600;

		const int MAINTEXT_LEFT = 100;
		const int MAINTEXT_TOP = 440;
		const int MAINTEXT_WIDTH = 600;
		const int MAINTEXT_HEIGHT = 60;

		const int SPEAKER_LEFT = 100;
		const int SPEAKER_TOP = 400;
		const int SPEAKER_WIDTH = 600;
		const int SPEAKER_HEIGHT = 40;

		const int DIALOG_LEFT = 100;
		const int DIALOG_TOP = 200;
		const int DIALOG_WIDTH = 600;
		const int DIALOG_HEIGHT = 30;

		const int TIPTEXT_LEFT = 100;
		const int TIPTEXT_TOP = 470;
		const int TIPTEXT_WIDTH = 600;
		const int TIPTEXT_HEIGHT = 30;

		const int ITEMLIST_LEFT = 80;
		const int ITEMLIST_TOP = 520;
		const int ITEMLIST_WIDTH = 640;
		const int ITEMLIST_HEIGHT = 80;
		const int ITEM_WIDTH = 64;
		const int ITEM_HEIGHT = 64;
		const int ITEMLIST_INC = 80;
		const byte ITEM_COUNT = 8;

		const byte LAYER_COUNT = 16;

		const int MARKER_OFFSET_X = -6;
		const int MARKER_OFFSET_Y = -32 - 2;

		/// <summary>
		/// Colours as 32-bit ARGB values, alpha in the top byte.
		/// </summary>
		const int BLACK = unchecked((int)0xff000000);
		const int WHITE = unchecked((int)0xffffffff);
		const int CYAN = unchecked((int)0xff00ffff);

		/// <summary>
		/// Last cursor position reported by the search map; the marker and the selected item's icon
		/// are drawn relative to it.
		/// </summary>
		private Point marker_pos;
		/// <summary>
		/// マーカーの経過時間を取得します。
		/// </summary>
		private uint marker_counter = 0;


		/// <summary>
		/// Exits from a search map; Map enables each one only when the map has a nonnegative offset
		/// for it.
		/// </summary>
		private Button backbutton;
		private Button leftbutton;
		private Button rightbutton;

		private ManagedTexture t_back;
		private ManagedTexture t_back_h;
		private ManagedTexture t_left;
		private ManagedTexture t_left_h;
		private ManagedTexture t_right;
		private ManagedTexture t_right_h;


		/// <summary>
		/// Set by the button handlers or arrow keys, read by the next Search update; Map resets
		/// them so a click from an earlier map cannot leave the new one at once.
		/// </summary>
		private bool backbutton_clicked;
		private bool leftbutton_clicked;
		private bool rightbutton_clicked;

		private ManagedTexture t_marker;

		private ManagedTexture t_itembox;

		/// <summary>
		/// Letters A to Z sit at 0 to 25 and digits 0 to 9 at 26 to 35; Render relies on this order
		/// to index them.
		/// </summary>
		private CharTexture[] t_chars = new CharTexture[36];
		/// <summary>
		/// Horizontal step between typed characters in the dialog, taken from the width of 'M' plus
		/// 10 pixels.
		/// </summary>
		private int char_inc;

		/// <summary>
		/// Typed answer, the answer it must equal, and the script offset to jump to when it does.
		/// </summary>
		private StringBuilder input_text = new StringBuilder();
		private bool dialog_entered;
		private string dialog_answer;
		private long dialog_dest;

		/// <summary>
		/// Which keys the current dialog accepts and the most characters it takes.
		/// </summary>
		private bool dialog_alpha;
		private bool dialog_num;
		private byte dialog_max;

		private Font input_font;


		/// <summary>
		/// Holds the snapshot from the last Mark in memory; SaveToFile copies it out whole.
		/// </summary>
		private BinaryWriter savedata_writer;
		
		/// <summary>
		/// データを読み込むファイルの絶対パスを取得／設定します。
		/// </summary>
		private string load_file;

		/// <summary>
		/// Builds everything the scene needs; any failure disposes what was built and rethrows, so
		/// a half-built scene never stays loaded.
		/// </summary>
		public override void Load() {
			try {
				// A chapter file set on the game takes priority over any script path already
				// assigned.
				if(!string.IsNullOrEmpty(Game.chapter_file)) {
					this.script_file = Game.chapter_file;
				}
				if(string.IsNullOrEmpty(this.script_file)) {
					// Resolving against the executable's own URI yields a file named script.bin in
					// the executable's folder.
					this.script_file = new Uri(new Uri(Application.ExecutablePath), "script.bin").LocalPath;
				}

				var g = Game.GetGraphics();

				// Fixed textures come from resources embedded in the assembly, so they need no
				// files on disk.
				this.t_marker = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.marker.png"), 32, 32);
				this.t_itembox = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.item.png"), 128, 64);
				this.t_back   = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.back.png"), 128, 32);
				this.t_back_h = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.back-h.png"), 128, 32);
				this.t_left   = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.left.png"), 128, 32);
				this.t_left_h = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.left-h.png"), 128, 32);
				this.t_right  = new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.right.png"), 128, 32);
				this.t_right_h= new ManagedTexture(g, Game.Assembly.GetManifestResourceStream("Dalrilin.img.right-h.png"), 128, 32);

				this.input_font = new Font("ＭＳ ゴシック", 24f, FontStyle.Regular);
				// Each glyph is drawn with a white 5-pixel outline and a black fill; the brush and
				// pen are only needed while the textures are built.
				using(var black_b = new SolidBrush(Color.Black))
				using(var white_p = new Pen(Color.White, 5f)) {
					t_chars[ 0] = CharTexture.Create(g, 'A', input_font, white_p, black_b);
					t_chars[ 1] = CharTexture.Create(g, 'B', input_font, white_p, black_b);
					t_chars[ 2] = CharTexture.Create(g, 'C', input_font, white_p, black_b);
					t_chars[ 3] = CharTexture.Create(g, 'D', input_font, white_p, black_b);
					t_chars[ 4] = CharTexture.Create(g, 'E', input_font, white_p, black_b);
					t_chars[ 5] = CharTexture.Create(g, 'F', input_font, white_p, black_b);
					t_chars[ 6] = CharTexture.Create(g, 'G', input_font, white_p, black_b);
					t_chars[ 7] = CharTexture.Create(g, 'H', input_font, white_p, black_b);
					t_chars[ 8] = CharTexture.Create(g, 'I', input_font, white_p, black_b);
					t_chars[ 9] = CharTexture.Create(g, 'J', input_font, white_p, black_b);
					t_chars[10] = CharTexture.Create(g, 'K', input_font, white_p, black_b);
					t_chars[11] = CharTexture.Create(g, 'L', input_font, white_p, black_b);
					t_chars[12] = CharTexture.Create(g, 'M', input_font, white_p, black_b);
					t_chars[13] = CharTexture.Create(g, 'N', input_font, white_p, black_b);
					t_chars[14] = CharTexture.Create(g, 'O', input_font, white_p, black_b);
					t_chars[15] = CharTexture.Create(g, 'P', input_font, white_p, black_b);
					t_chars[16] = CharTexture.Create(g, 'Q', input_font, white_p, black_b);
					t_chars[17] = CharTexture.Create(g, 'R', input_font, white_p, black_b);
					t_chars[18] = CharTexture.Create(g, 'S', input_font, white_p, black_b);
					t_chars[19] = CharTexture.Create(g, 'T', input_font, white_p, black_b);
					t_chars[20] = CharTexture.Create(g, 'U', input_font, white_p, black_b);
					t_chars[21] = CharTexture.Create(g, 'V', input_font, white_p, black_b);
					t_chars[22] = CharTexture.Create(g, 'W', input_font, white_p, black_b);
					t_chars[23] = CharTexture.Create(g, 'X', input_font, white_p, black_b);
					t_chars[24] = CharTexture.Create(g, 'Y', input_font, white_p, black_b);
					t_chars[25] = CharTexture.Create(g, 'Z', input_font, white_p, black_b);
					t_chars[26] = CharTexture.Create(g, '0', input_font, white_p, black_b);
					t_chars[27] = CharTexture.Create(g, '1', input_font, white_p, black_b);
					t_chars[28] = CharTexture.Create(g, '2', input_font, white_p, black_b);
					t_chars[29] = CharTexture.Create(g, '3', input_font, white_p, black_b);
					t_chars[30] = CharTexture.Create(g, '4', input_font, white_p, black_b);
					t_chars[31] = CharTexture.Create(g, '5', input_font, white_p, black_b);
					t_chars[32] = CharTexture.Create(g, '6', input_font, white_p, black_b);
					t_chars[33] = CharTexture.Create(g, '7', input_font, white_p, black_b);
					t_chars[34] = CharTexture.Create(g, '8', input_font, white_p, black_b);
					t_chars[35] = CharTexture.Create(g, '9', input_font, white_p, black_b);
				}
				// Example: if 'M' is 24 pixels wide, letters are placed 34 pixels apart.
				char_inc = (int)t_chars[12].Metrics.CellIncX + 10;

				// All sixteen layers cover the full screen and fade at the same speed; a layer's
				// index is the operand Setp and Clrp use.
				for(byte i = 0; i < LAYER_COUNT; ++i) {
					var t = new ImageBox(Dalrilin.RECT) {
						Speed = 0.1f,
					};
					this.layers[i] = t;
					cem.Add(t);
				}

				// Speaker name line: one line, text shown at once (speed 0).
				this.speakertext = new TextBox(new Rectangle(SPEAKER_LEFT, SPEAKER_TOP, SPEAKER_WIDTH, SPEAKER_HEIGHT), Game.Font) {
					Speed = 0f,
					PenColor = BLACK,
					PenWidth = 5f,
					BrushColor = WHITE,
					MaxLineCount = 1,
					LineSpacing = 0f,
					CharSpacing = 1f,
				};
				cem.Add(speakertext);

				// Main text is revealed gradually (speed 0.5) over two lines; the Novel update
				// waits for it to reach Stop before running the next command.
				this.maintext = new TextBox(Dalrilin.RECT, new Rectangle(MAINTEXT_LEFT, MAINTEXT_TOP, MAINTEXT_WIDTH, MAINTEXT_HEIGHT), Game.Font) {
					Speed = 0.5f,
					PenColor = BLACK,
					PenWidth = 5f,
					BrushColor = WHITE,
					MaxLineCount = 2,
					LineSpacing = 10f,
					CharSpacing = 1f,
				};
				cem.Add(maintext);

				this.searchmap = new ClickableMapBox(Dalrilin.RECT);
				// Moving inside the map also goes through the enter handler, so the marker keeps
				// following the cursor.
				this.searchmap.OnMouseMove += this.OnSearchMapMouseEnter;
				this.searchmap.OnMouseEnter += this.OnSearchMapMouseEnter;
				this.searchmap.OnMouseLeave += this.OnSearchMapMouseLeave;

				cem.Add(searchmap);

				// The back button is centred: (800 - 128) / 2 = 336. All three buttons start
				// disabled until a Map command enables them.
				this.backbutton = new Button(new Rectangle((WIDTH-128)/2, 0, 128, 32), t_back, t_back_h, t_back_h) {
					Enabled = false,
				};
				this.backbutton.OnMouseClick += this.OnBackButtonClicked;
				cem.Add(backbutton);

				this.leftbutton = new Button(new Rectangle(0, 0, 128, 32), t_left, t_left_h, t_left_h) {
					Enabled = false,
				};
				this.leftbutton.OnMouseClick += this.OnLeftButtonClicked;
				cem.Add(leftbutton);

				this.rightbutton = new Button(new Rectangle(WIDTH-128, 0, 128, 32), t_right, t_right_h, t_right_h) {
					Enabled = false,
				};
				this.rightbutton.OnMouseClick += this.OnRightButtonClicked;
				cem.Add(rightbutton);

				for(ushort i = 0; i < ITEM_COUNT; ++i) {
					// Item slot x positions step by 80 from 80, so slot 3 sits at x = 320; slots
					// start empty (disabled) until Geti fills them.
					var b = new ItemBox(i, new Rectangle(ITEMLIST_LEFT + i*ITEMLIST_INC, ITEMLIST_TOP, ITEM_WIDTH, ITEM_HEIGHT));
					b.OnMouseClick += this.OnItemBoxMouseClicked;
					b.OnRender += this.OnItemBoxRender;
					this.itemlist[i] = b;
					cem.Add(itemlist[i]);
				}

				this.dialogtext = new TextBox(Dalrilin.RECT, new Rectangle(DIALOG_LEFT, DIALOG_TOP, DIALOG_WIDTH, DIALOG_HEIGHT), Game.Font) {
					Speed = 0f,
					PenColor = BLACK,
					PenWidth = 5f,
					BrushColor = WHITE,
					MaxLineCount = 1,
					LineSpacing = 0f,
					CharSpacing = 1f,
					Enabled = false,
				};

				cem.Add(dialogtext);

				this.dialogform = new DialogForm(new Rectangle(0, DIALOG_TOP, WIDTH, DIALOG_TOP), Dalrilin.RECT, Game.Font, g) {
					Enabled = false,
				};
				cem.Add(dialogform);

				// The reader stays open for the whole scene; commands, jumps and saved bookmarks
				// are all byte offsets into this one stream.
				this.script_reader = new BinaryReader(File.Open(this.script_file, FileMode.Open, FileAccess.Read, FileShare.Read), Game.Encoding);

				// Header layout: an item count with a size-prefixed image per item, an image count
				// with the same, then a map count followed by the map records.
				int item_count, image_count, map_count;
				item_count = script_reader.ReadUInt16();
				for(ushort i = 1; i <= item_count; ++i) {
					items.Add(i, new Item(i, LoadEmbeddedImage(g, script_reader.ReadInt32())));
				}
				image_count = script_reader.ReadUInt16();
				for(ushort i = 1; i <= image_count; ++i) {
					images.Add(i, new Image(i, LoadEmbeddedImage(g, script_reader.ReadInt32())));
				}
				map_count = script_reader.ReadUInt16();
				for(ushort i = 1; i <= map_count; ++i) {
					// Each map record: width and height, width*height bytes of region values,
					// back, left and right offsets, a branch count, and per branch an offset and a
					// 16-bit value; branches are numbered from 1.
					int w = script_reader.ReadInt32(), h = script_reader.ReadInt32();
					byte[] map = new byte[w*h];
					script_reader.Read(map, 0, w*h);
					var cm = new ClickableMap(w, h, map, Game);
					cm.Back = script_reader.ReadInt64();
					cm.Left = script_reader.ReadInt64();
					cm.Right= script_reader.ReadInt64();
					byte br = script_reader.ReadByte();
					for(byte j = 0; j < br; ++j) {
						cm.AddBranch((byte)(j+1), script_reader.ReadInt64(), script_reader.ReadUInt16());
					}
					this.maps.Add(i, cm);
				}

				// The memory stream is reused by every Mark; SaveData rewrites it from the start.
				this.savedata_writer = new BinaryWriter(new MemoryStream(), Game.Encoding);

				// データをロードする場合
				if(!string.IsNullOrEmpty(this.load_file)){
					// Must run after the layers, item slots, image and item tables and the script
					// reader exist, since LoadData indexes all of them and seeks the reader.
					this.LoadData();
				}


				this.bgm = new SoundPlayer();
				for(int i = 0; i < se.Length; ++i) {
					this.se[i] = new SoundPlayer();
				}

				Loaded = true;

			} catch(Exception ex) {
				Dispose();
				throw ex;
			}
		}

		/// <summary>
		/// スクリプトに埋め込まれたの<see cref="ALREVIK.ManagedTexture"/>のインスタンスを作成します。
		/// </summary>
		/// <returns><see cref="ALREVIK.ManagedTexture"/>のインスタンス。</returns>
		private unsafe ManagedTexture LoadEmbeddedImage(Graphics g, int size) {
			// Reads size bytes of an encoded image from the script, decodes it with GDI+, and
			// copies its pixels into a new texture.
			int p = 0;
			var b = new byte[size];
			// Read may return fewer bytes than asked, so it repeats until all size bytes are in
			// the buffer.
			for(int cur = 0; cur < size; cur += script_reader.Read(b, cur, size-cur))
				;
			using(var ms = new MemoryStream(b, false))
			using(var bmp = new Bitmap(ms)) {
				var d = new ManagedTexture(g, bmp.Width, bmp.Height);
				var dat = d.Lock(out p);
				// Locking as 32bpp ARGB makes each pixel one int whatever the source format was.
				var bmpdat = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				for(int y = 0; y < d.Height; ++y)
				for(int x = 0; x < d.Width; ++x) {
					// Source rows are Stride bytes apart and the texture's are p ints apart, so
					// each side uses its own row step.
					dat[x + y*p] = *(int*)((byte*)bmpdat.Scan0 + y*bmpdat.Stride + x*4);
				}
				bmp.UnlockBits(bmpdat);
				d.Unlock();
				return d;
			}
		}

		/// <summary>
		/// Every release is null-checked, so this also cleans up a scene whose Load failed partway.
		/// </summary>
		public override void Dispose() {
			if(script_reader != null)
				script_reader.Close();
			foreach(var i in this.items.Values) {
				if(i != null)
					i.Dispose();
			}
			this.items.Clear();
			foreach(var i in this.images.Values) {
				if(i != null)
					i.Dispose();
			}
			this.images.Clear();
			this.maps.Clear();
			if(this.t_marker != null)
				t_marker.Dispose();
			if(this.t_itembox != null)
				t_itembox.Dispose();
			if(this.t_back != null)
				t_back.Dispose();
			if(this.t_back_h != null)
				t_back_h.Dispose();
			if(this.t_left != null)
				t_left.Dispose();
			if(this.t_left_h != null)
				t_left_h.Dispose();
			if(this.t_right != null)
				t_right.Dispose();
			if(this.t_right_h != null)
				t_right_h.Dispose();
			foreach(var t in this.t_chars) {
				if(t != null)
					t.Dispose();
			}
			if(this.input_font != null)
				this.input_font.Dispose();
			if(speakertext != null)
				speakertext.Dispose();
			if(maintext != null)
				maintext.Dispose();
			if(dialogtext != null)
				dialogtext.Dispose();
			if(savedata_writer != null)
				savedata_writer.Close();
			if(this.bgm != null)
				bgm.Dispose();
			foreach(var i in se) {
				if(i != null)
					i.Dispose();
			}
		}

		public override void Restore(Graphics g) { }

		public override void Release() { }

		public override void OnMouseDown(object sender, MouseEventArgs e) {
			cem.MouseDown(e);
		}

		public override void OnMouseUp(object sender, MouseEventArgs e) {
			cem.MouseUp(e);
		}

		public override void OnMouseMove(object sender, MouseEventArgs e) {
			cem.MouseMove(e);
		}

		/// <summary>
		/// Keyboard shortcuts for each state; Escape quits from Novel, Search and Dialog alike.
		/// </summary>
		public override void OnKeyDown(object sender, KeyEventArgs e) {
			switch(state) {
			case State.Novel:
				switch(e.KeyCode) {
				case Keys.Return:
				case Keys.Space:
					// Enter (the same key code as Return) or Space acts like clicking the main
					// text.
					maintext.MouseClick(null);
					break;
				case Keys.Escape:
					state = State.Exit;
					break;
				}
				break;
			case State.Search:
				switch(e.KeyCode) {
				// Arrow and backspace keys only act when the matching button is enabled, so they
				// follow the same exits as the mouse.
				case Keys.Left:
					if(this.leftbutton.Enabled)
						this.OnLeftButtonClicked(null, null);
					break;
				case Keys.Right:
					if(this.rightbutton.Enabled)
						this.OnRightButtonClicked(null, null);
					break;
				case Keys.Back:
				case Keys.Down:
					if(this.backbutton.Enabled)
						this.OnBackButtonClicked(null, null);
					break;
				case Keys.Escape:
					state = State.Exit;
					break;
				}
				break;
			case State.Dialog:
				switch(e.KeyCode) {
				case Keys.A:
					// Letters are accepted only by an alphabetic dialog and only while the input
					// is shorter than dialog_max.
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('A');
					break;
				case Keys.B:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('B');
					break;
				case Keys.C:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('C');
					break;
				case Keys.D:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('D');
					break;
				case Keys.E:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('E');
					break;
				case Keys.F:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('F');
					break;
				case Keys.G:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('G');
					break;
				case Keys.H:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('H');
					break;
				case Keys.I:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('I');
					break;
				case Keys.J:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('J');
					break;
				case Keys.K:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('K');
					break;
				case Keys.L:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('L');
					break;
				case Keys.M:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('M');
					break;
				case Keys.N:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('N');
					break;
				case Keys.O:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('O');
					break;
				case Keys.P:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('P');
					break;
				case Keys.Q:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('Q');
					break;
				case Keys.R:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('R');
					break;
				case Keys.S:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('S');
					break;
				case Keys.T:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('T');
					break;
				case Keys.U:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('U');
					break;
				case Keys.V:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('V');
					break;
				case Keys.W:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('W');
					break;
				case Keys.X:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('X');
					break;
				case Keys.Y:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('Y');
					break;
				case Keys.Z:
					if(dialog_alpha && input_text.Length < dialog_max)
						input_text.Append('Z');
					break;

				// Top-row and keypad digits both count, only for a numeric dialog and within the
				// same length limit.
				case Keys.D0:
				case Keys.NumPad0:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('0');
					break;
				case Keys.D1:
				case Keys.NumPad1:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('1');
					break;
				case Keys.D2:
				case Keys.NumPad2:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('2');
					break;
				case Keys.D3:
				case Keys.NumPad3:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('3');
					break;
				case Keys.D4:
				case Keys.NumPad4:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('4');
					break;
				case Keys.D5:
				case Keys.NumPad5:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('5');
					break;
				case Keys.D6:
				case Keys.NumPad6:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('6');
					break;
				case Keys.D7:
				case Keys.NumPad7:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('7');
					break;
				case Keys.D8:
				case Keys.NumPad8:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('8');
					break;
				case Keys.D9:
				case Keys.NumPad9:
					if(dialog_num && input_text.Length < dialog_max)
						input_text.Append('9');
					break;

				case Keys.Enter:
					// Only sets a flag; the next Dialog update checks the answer.
					this.dialog_entered = true;
					break;
				case Keys.Back:
					// Backspace on empty input does nothing.
					if(input_text.Length > 0)
						input_text.Remove(input_text.Length-1, 1);
					break;
				case Keys.Escape:
					state = State.Exit;
					break;
				}
				break;
			}
		}

		public override void OnKeyUp(object sender, KeyEventArgs e) { }

		/// <summary>
		/// マウスカーソルがマップに進入した場合に発生するイベントに対応するメソッドです。
		/// </summary>
		/// <param name="sender">イベントの原因となった<see cref="Dalrilin.ClickableMapBox"/>。</param>
		/// <param name="e">イベントに関するデータ。</param>
		public void OnSearchMapMouseEnter(object sender, MouseEventArgs e) {
			onmap = true;
			// Restarting the counter while the cursor is over value 0 means that on reaching a
			// clickable region the marker's fade begins at full opacity.
			marker_pos = e.Location;
			if(this.searchmap.Value == 0)
				this.marker_counter = 0;
		}

		/// <summary>
		/// マウスカーソルがマップから離れる場合に発生するイベントに対応するメソッドです。
		/// </summary>
		/// <param name="sender">イベントの原因となった<see cref="Dalrilin.ClickableMapBox"/>。</param>
		/// <param name="e">イベントに関するデータ。</param>
		public void OnSearchMapMouseLeave(object sender, MouseEventArgs e) {
			onmap = false;
		}

		/// <summary>
		/// 所有アイテム群からアイテムが選択された場合に発生するイベントに対応するメソッドです。
		/// </summary>
		/// <param name="sender">イベントの原因となった<see cref="System.Object"/>。</param>
		/// <param name="e">イベントに関するデータ。</param>
		public void OnItemBoxMouseClicked(object sender, MouseEventArgs e) {
			// Clicking the selected item again clears the selection; clicks outside Search are
			// ignored.
			if(state == State.Search) {
				Item i = ((ItemBox)sender).Item;
				selected_item = (i == selected_item ? null : i);
			}
		}

		public void OnItemBoxRender(Control sender, Graphics g, long elapsed) {
			// Source x is 64 when this slot's item is selected and 0 otherwise, so the frame is
			// taken from one half of the 128-wide item texture.
			Rectangle src_rect = new Rectangle(((ItemBox)sender).Item == selected_item ? ITEM_WIDTH : 0, 0, ITEM_WIDTH, ITEM_HEIGHT);
			g.DrawTexture(this.t_itembox, src_rect, 0f, 0f, 1f, 0f, sender.Rectangle.X, sender.Rectangle.Y, 0x66ffffff);
			Texture i = ((ItemBox)sender).Item.Texture;
			g.DrawTexture(i, 0f, 0f, 1f, 1f, 0f, sender.Rectangle.X, sender.Rectangle.Y, WHITE);
		}

		/// <summary>
		/// 調査マップ上の BackButton がクリックされた場合に発生するイベントに対応するメソッドです。
		/// </summary>
		/// <param name="sender">イベントの原因となった<see cref="Dalrilin.Button"/>。</param>
		/// <param name="e">イベントに関するデータ。</param>
		public void OnBackButtonClicked(object sender, MouseEventArgs e) {
			if(this.state == State.Search) {
				this.backbutton_clicked = true;
			}
		}

		/// <summary>
		/// 調査マップ上の LeftButton がクリックされた場合に発生するイベントに対応するメソッドです。
		/// </summary>
		/// <param name="sender">イベントの原因となった<see cref="Dalrilin.Button"/>。</param>
		/// <param name="e">イベントに関するデータ。</param>
		public void OnLeftButtonClicked(object sender, MouseEventArgs e) {
			if(this.state == State.Search) {
				this.leftbutton_clicked = true;
			}
		}

		/// <summary>
		/// 調査マップ上の RightButton がクリックされた場合に発生するイベントに対応するメソッドです。
		/// </summary>
		/// <param name="sender">イベントの原因となった<see cref="Dalrilin.Button"/>。</param>
		/// <param name="e">イベントに関するデータ。</param>
		public void OnRightButtonClicked(object sender, MouseEventArgs e) {
			if(this.state == State.Search) {
				this.rightbutton_clicked = true;
			}
		}

		/// <summary>
		/// 次のスクリプトコマンドを実行します。
		/// </summary>
		private void ExecuteScript() {
			try {
				while(true) {
					// Each command is one opcode byte followed by its operands in the order read
					// below.
					Operation op = (Operation)script_reader.ReadByte();
					ushort id;
					int x, y;
					byte layer;
					switch(op) {
					case Operation.End:
						state = State.End;
						return;
					case Operation.Mark:
						SaveData();
						SaveToFile();
						break;
					case Operation.Jump:
						// Operand is an absolute offset from the start of the script stream.
						script_reader.BaseStream.Seek(script_reader.ReadInt64(), SeekOrigin.Begin);
						return;
					case Operation.Call:
						break;
					case Operation.Wait:
						// The operand is multiplied by FPS, and Update decrements once per call, so
						// an operand of 2 holds the script for 60 updates.
						wait_count = script_reader.ReadByte() * FPS;
						return;
					case Operation.Addt:
						maintext.BrushColor = WHITE;
						maintext.Add(script_reader.ReadString());
						return;
					case Operation.Addc:
						maintext.BrushColor = WHITE;
						maintext.Add(script_reader.ReadString());
						return;
					case Operation.Addm:
						maintext.BrushColor = CYAN;
						maintext.Add(script_reader.ReadString());
						return;
					case Operation.Clrt:
						maintext.Clear();
						break;
					case Operation.Setn:
						speakertext.Add(script_reader.ReadString());
						break;
					case Operation.Clrn:
						speakertext.Clear();
						break;
					case Operation.Setp:
						id = script_reader.ReadUInt16();
						x = script_reader.ReadInt32();
						y = script_reader.ReadInt32();
						layer = script_reader.ReadByte();
						// Operands: image id, x, y, layer index, then effect; the id must exist in
						// images.
						layers[layer].Display(images[id], x, y, (ImageBoxEffect)script_reader.ReadByte());
						return;
					case Operation.Clrp:
						layer = script_reader.ReadByte();
						layers[layer].Display(null, 0, 0, (ImageBoxEffect)script_reader.ReadByte());
						return;
					case Operation.PlyM:
						if(bgm.Playing)
							bgm.Stop();
						bgm.Open(script_reader.ReadString());
						bgm.Play(true);
						break;
					case Operation.StpM:
						bgm.Stop();
						break;
					case Operation.PlyS:
						// The file name is read first, so it is consumed even when all players
						// are busy and the sound is skipped.
						string se_file = script_reader.ReadString();
						for(int i = 0; i < se.Length; ++i) {
							if(!(se[i].Playing)) {
								se[i].Open(se_file);
								se[i].Play(false);
								break;
							}
						}
						break;
					case Operation.StpS:
						break;
					case Operation.Map:
						searchmap_id = script_reader.ReadUInt16();
						var m = this.maps[searchmap_id];
						searchmap.SetMap(m);
						// Entering a map clears old clicks and enables only the exits whose
						// offsets are nonnegative; the Search state then waits in Update.
						backbutton_clicked = rightbutton_clicked = leftbutton_clicked = false;
						backbutton.Enabled = (m.Back >= 0);
						leftbutton.Enabled = (m.Left >= 0);
						rightbutton.Enabled = (m.Right >= 0);
						this.state = State.Search;
						return;
					case Operation.Geti:
						id = script_reader.ReadUInt16();
						// Unknown ids are ignored, and the item goes in the first disabled slot;
						// with all eight filled it is not added.
						if(items.ContainsKey(id)) {
							for(int i = 0; i < itemlist.Length; ++i) {
								if( !(this.itemlist[i].Enabled) ) {
									this.itemlist[i].Item = items[id];
									this.itemlist[i].Enabled = true;
									break;
								}
							}
						}
						return;
					case Operation.Deli:
						selected_item = null;
						// Clears the selection so a removed item cannot stay selected, then
						// disables the first slot whose item has this id.
						id = script_reader.ReadUInt16();
						for(int i = 0; i < itemlist.Length; ++i) {
							if(this.itemlist[i].Item != null && this.itemlist[i].Item.Id == id) {
								this.itemlist[i].Enabled = false;
								break;
							}
						}
						break;
					case Operation.Ifio:
						// Operands are the item id then a jump offset; the offset is always read,
						// either to seek or to skip it.
						id = script_reader.ReadUInt16();
						foreach(ItemBox ib in itemlist) {
							if(ib.Enabled && ib.Item.Id == id) {
								script_reader.BaseStream.Seek(script_reader.ReadInt64(), SeekOrigin.Begin);
								return;
							}
						}
						script_reader.ReadInt64();
						break;
					case Operation.Ifiu:
						id = script_reader.ReadUInt16();
						// Jumps only when the item the player has selected has this id.
						if(selected_item != null && selected_item.Id == id) {
							script_reader.BaseStream.Seek(script_reader.ReadInt64(), SeekOrigin.Begin);
							return;
						}
						script_reader.ReadInt64();
						break;
					case Operation.Movv:
						id = script_reader.ReadUInt16();
						// Variable commands ending in v take a second variable id as operand,
						// those ending in l a 32-bit literal; the first operand names the variable
						// that is overwritten.
						Game.variables[id] = Game.GetVariable(script_reader.ReadUInt16());
						break;
					case Operation.Addv:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) + Game.GetVariable(script_reader.ReadUInt16());
						break;
					case Operation.Subv:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) - Game.GetVariable(script_reader.ReadUInt16());
						break;
					case Operation.Mulv:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) * Game.GetVariable(script_reader.ReadUInt16());
						break;
					case Operation.Divv:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) / Game.GetVariable(script_reader.ReadUInt16());
						break;
					case Operation.Modv:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) % Game.GetVariable(script_reader.ReadUInt16());
						break;
					case Operation.Movl:
						id = script_reader.ReadUInt16();
						Game.variables[id] = script_reader.ReadInt32();
						break;
					case Operation.Addl:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) + script_reader.ReadInt32();
						break;
					case Operation.Subl:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) - script_reader.ReadInt32();
						break;
					case Operation.Mull:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) * script_reader.ReadInt32();
						break;
					case Operation.Divl:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) / script_reader.ReadInt32();
						break;
					case Operation.Modl:
						id = script_reader.ReadUInt16();
						Game.variables[id] = Game.GetVariable(id) % script_reader.ReadInt32();
						break;
					case Operation.Ifle:
						id = script_reader.ReadUInt16();
						// Conditional jumps read id, literal, then offset: if variable 5 holds 3
						// and the literal is 3, Ifle seeks to the offset and returns; otherwise
						// the offset is skipped and execution goes on.
						if(Game.GetVariable(id) == script_reader.ReadInt32()) {
							script_reader.BaseStream.Seek(script_reader.ReadInt64(), SeekOrigin.Begin);
							return;
						}
						script_reader.ReadInt64();
						break;
					case Operation.Ifln:
						id = script_reader.ReadUInt16();
						if(Game.GetVariable(id) != script_reader.ReadInt32()) {
							script_reader.BaseStream.Seek(script_reader.ReadInt64(), SeekOrigin.Begin);
							return;
						}
						script_reader.ReadInt64();
						break;
					case Operation.Ifll:
						id = script_reader.ReadUInt16();
						if(Game.GetVariable(id) < script_reader.ReadInt32()) {
							script_reader.BaseStream.Seek(script_reader.ReadInt64(), SeekOrigin.Begin);
							return;
						}
						script_reader.ReadInt64();
						break;
					case Operation.Iflg:
						id = script_reader.ReadUInt16();
						if(Game.GetVariable(id) > script_reader.ReadInt32()) {
							script_reader.BaseStream.Seek(script_reader.ReadInt64(), SeekOrigin.Begin);
							return;
						}
						script_reader.ReadInt64();
						break;
					case Operation.DlgA:
						// Operands: maximum length, prompt, expected answer, jump offset. After
						// this the reader sits just past the dialog, so a wrong answer continues
						// from there.
						this.state = State.Dialog;
						this.dialog_entered = false;
						this.input_text.Length = 0;
						this.dialog_alpha = true;
						this.dialog_num = false;
						this.dialog_max = script_reader.ReadByte();
						this.dialogform.Show(script_reader.ReadString());
						this.dialog_answer = script_reader.ReadString();
						this.dialog_dest = script_reader.ReadInt64();
						return;
					case Operation.DlgN:
						this.state = State.Dialog;
						this.dialog_entered = false;
						this.input_text.Length = 0;
						this.dialog_alpha = false;
						this.dialog_num = true;
						this.dialog_max = script_reader.ReadByte();
						this.dialogform.Show(script_reader.ReadString());
						this.dialog_answer = script_reader.ReadString();
						this.dialog_dest = script_reader.ReadInt64(); 
						return;
					}
				}
			} catch(EndOfStreamException) {
				// Reaching the end of the stream mid-command shows the reader position in hex and
				// quits the scene.
				System.Windows.Forms.MessageBox.Show("スクリプトエラー" + script_reader.BaseStream.Position.ToString("X"));
				state = State.Exit;
			}
		}

		/// <summary>
		/// Advances the current state once per frame; every state but End and Exit first updates
		/// the controls.
		/// </summary>
		public override void Update(Input input, long elapsed) {
			switch(state) {
			case State.Novel:
				cem.Update(input, elapsed);

				// A pending wait uses up one update and blocks script execution.
				if(wait_count > 0) {
					--wait_count;
					return;
				} else {
					// The next command runs only once the main text is Stop and every layer has
					// finished its effect; the goto skips execution for this frame if any layer is
					// still busy.
					if(maintext.State == ControlState.Stop) {
						foreach(var i in layers) {
							if(i.State != ControlState.Stop)
								goto ctn;
						}
						this.ExecuteScript();
					}
				ctn: ;
				}
				break;
			case State.Search:
				cem.Update(input, elapsed);
				// The marker's pulse follows this count of updates.
				++marker_counter;
				long pos;
				// A stopped map means a region was clicked, and its destination takes priority
				// over the buttons, then back, left and right in that order; with none of these
				// the state stays Search.
				if(this.searchmap.State == ControlState.Stop) {
					pos = this.searchmap.Destination;
				} else if(backbutton_clicked) {
					pos = this.searchmap.Map.Back;
				} else if(leftbutton_clicked) {
					pos = this.searchmap.Map.Left;
				} else if(rightbutton_clicked) {
					pos = this.searchmap.Map.Right;
				} else
					break;
				// Leaving a map moves the script to the chosen offset, clears the map and disables
				// all exits before Novel runs the next command.
				this.script_reader.BaseStream.Seek(pos, SeekOrigin.Begin);
				this.searchmap.UnsetMap();
				this.backbutton.Enabled = false;
				this.leftbutton.Enabled = false;
				this.rightbutton.Enabled = false;
				state = State.Novel;
				break;
			case State.Dialog:
				cem.Update(input, elapsed);
				if(this.dialog_entered) {
					// Example: with answer "AB", typing A, B and Enter jumps to dialog_dest;
					// typing "AC" instead resumes after the dialog command.
					if(input_text.ToString() == this.dialog_answer) {
						this.script_reader.BaseStream.Seek(dialog_dest, SeekOrigin.Begin);
					}
					this.dialogform.Hide();
					this.state = State.Novel;
				}
				break;
			case State.End:
				Game.Switch(new EndScene());
				break;
			case State.Exit:
				Game.Exit();
				break;
			}
		}

		/// <summary>
		/// Clears to black each frame and draws the controls, plus the search marker or the typed
		/// dialog text on top.
		/// </summary>
		public override void Render(Graphics g, long elapsed) {
			g.Clear(BLACK);
			g.Begin();

			switch(state) {
			case State.Novel:
				cem.Render(g, elapsed);
				break;
			case State.Search:
				cem.Render(g, elapsed);
				if(onmap) {
					if(this.searchmap.Value != 0) {
						// Opacity is 255 times cos² of counter × 0.05: full at 0, near zero at
						// about 31 updates, full again near 63, so the marker pulses.
						float s = (float)Math.Cos(marker_counter * 0.05);
						int alpha = (int)(255 * s * s);
						if(alpha > 255)
							alpha = 255;
						alpha <<= 24;
						// The alpha shifted into the top byte is combined with white; the offsets
						// place the marker above and a little left of the cursor.
						g.DrawTexture(this.t_marker, marker_pos.X+MARKER_OFFSET_X, marker_pos.Y+MARKER_OFFSET_Y, 0x00ffffff | alpha);
					}
					if(this.selected_item != null) {
						g.DrawTexture(selected_item.Texture, marker_pos.X, marker_pos.Y);
					}
				}
				break;
			case State.Dialog:
				cem.Render(g, elapsed);
				int wid = this.input_text.Length;
				// Centres the typed text: 3 characters with char_inc 34 start at (800 - 102) / 2 =
				// 349.
				int left = (WIDTH - char_inc*wid) / 2;
				int top = 300;
				for(int i = 0; i < wid; ++i) {
					int d = input_text[i];
					// Maps a character to its glyph slot: 'C' gives 2, and '5' (code 53) minus 22
					// gives 31, the slot holding '5'.
					if(d >= 'A' && d <= 'Z')
						d -= 'A';
					else if(d >= '0' && d <= '9')
						d -= 22;
					g.DrawTexture(this.t_chars[d], left, top);
					left += char_inc;
				}
				break;
			}
			g.End();
			g.Present();
		}

		/// <summary>
		/// 現在の状態をメモリ上にセーブします。
		/// </summary>
		private void SaveData() {
			// Overwrites from the start each time; the SetLength at the end cuts off anything left
			// from a longer earlier save.
			this.savedata_writer.Seek(0, SeekOrigin.Begin);
			foreach(var i in Game.variables) {
				if(i.Value != 0) {
					savedata_writer.Write(i.Key);
					savedata_writer.Write(i.Value);
				}
			}
			savedata_writer.Write((ushort)0);
			for(byte i = 0; i < LAYER_COUNT; ++i) {
				var li = this.layers[i].Image;
				this.savedata_writer.Write(li == null ? (ushort)0 : li.Id);
				var p = this.layers[i].ImagePosition;
				this.savedata_writer.Write(p.X);
				this.savedata_writer.Write(p.Y);
			}
			for(byte i = 0; i < ITEM_COUNT; ++i) {
				// A slot emptied by Deli keeps its Item, so only an enabled slot saves its id.
				var ii = this.itemlist[i].Enabled ? this.itemlist[i].Item : null;
				this.savedata_writer.Write(ii == null ? (ushort)0 : ii.Id);
			}
			// The position is taken right after the Mark opcode, so a restored game resumes with
			// the next command rather than saving again first.
			bookmark = this.script_reader.BaseStream.Position;
			savedata_writer.Write(this.bookmark);
			savedata_writer.BaseStream.SetLength(this.savedata_writer.BaseStream.Position);
		}

		/// <summary>
		/// 現在の状態のセーブをファイルに出力します。
		/// </summary>
		private void SaveToFile() {
			var p = new Uri(new Uri(Application.ExecutablePath), "savedata.bin").LocalPath;
			using(var fs = File.Open(p, FileMode.Create, FileAccess.Write, FileShare.None)) {
				byte[] ba = new byte[8192];
				int cnt;
				var msstr = this.savedata_writer.BaseStream;
				// The writer leaves the stream at its end, so it must be rewound before copying.
				msstr.Seek(0, SeekOrigin.Begin);
				while((cnt = msstr.Read(ba, 0, 8192)) > 0) {
					fs.Write(ba, 0, cnt);
				}
			}
		}

		/// <summary>
		/// ファイルからロードした情報でインスタンスを作成します。
		/// </summary>
		/// <returns>作成された<see cref="Dalrilin.MainScene"/>のインスタンス。セーブがなければ<c>null</c>。</returns>
		internal static MainScene LoadFromFile() {
			// Returns null when there is no save file next to the executable.
			var p = new Uri(new Uri(Application.ExecutablePath), "savedata.bin").LocalPath;
			return File.Exists(p) ? LoadFromFile(p) : null;
		}

		/// <summary>
		/// 指定されたファイルからロードした情報でインスタンスを作成します。
		/// </summary>
		/// <param name="path">ロードするファイルの絶対パス。</param>
		/// <returns>作成された<see cref="Dalrilin.MainScene"/>のインスタンス</returns>
		public static MainScene LoadFromFile(string path) {
			// Only records the path; the file is read later, inside Load, once the controls and
			// tables it refers to exist.
			var m = new MainScene();
			m.load_file = path;
			return m;
		}

		/// <summary>
		/// 現在の情報を読み込んだファイルの情報で更新します。
		/// </summary>
		private void LoadData() {
			using(var br = new BinaryReader(File.OpenRead(load_file), Game.Encoding)) {
				// Variables are cleared first, so ones not in the save (those that were zero)
				// start out absent.
				Game.variables.Clear();
				ushort s;
				while((s = br.ReadUInt16()) != 0) {
					Game.variables[s] = br.ReadInt32();
				}
				for(byte i = 0; i < LAYER_COUNT; ++i) {
					s = br.ReadUInt16();
					int x = br.ReadInt32(), y = br.ReadInt32();
					// Restored layers fade in; id 0 clears the layer.
					layers[i].Display(s == 0 ? null : images[s], x, y, ImageBoxEffect.Fade);
				}
				for(byte i = 0; i < ITEM_COUNT; ++i) {
					s = br.ReadUInt16();
					itemlist[i].Item = s == 0 ? null : items[s];
					// A slot is enabled only when the save holds a nonzero item id for it.
					itemlist[i].Enabled = s != 0;
				}
				// Puts the script back just after the Mark that made this save.
				script_reader.BaseStream.Seek(br.ReadInt64(), SeekOrigin.Begin);
			}
		}
	}
}

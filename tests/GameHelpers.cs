using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ALREVIK;
using Dalrilin;
using Op = Dalrilin.Operation;

namespace Tests {
    /// <summary>
    /// Writes a script file: the item, image and map tables, then commands whose jump targets
    /// may name labels placed later.
    /// </summary>
    class Script {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w;
        Dictionary<string, long> labels = new Dictionary<string, long>();
        List<KeyValuePair<long, string>> fixups = new List<KeyValuePair<long, string>>();

        /// <summary>
        /// Items and images are flat squares of the colours given; each map is 800x600.
        /// </summary>
        public Script(Color[] items = null, Color[] images = null, params Action<Script>[] maps) {
            w = new BinaryWriter(ms, Encoding.GetEncoding("shift_jis"));
            foreach (Color[] table in new[] { items, images }) {
                w.Write((ushort)(table == null ? 0 : table.Length));
                foreach (Color c in table ?? new Color[0]) {
                    using (Bitmap b = new Bitmap(64, 64))
                    using (MemoryStream png = new MemoryStream()) {
                        using (var g = System.Drawing.Graphics.FromImage(b)) g.Clear(c);
                        b.Save(png, ImageFormat.Png);
                        w.Write((int)png.Length);
                        w.Write(png.ToArray());
                    }
                }
            }
            w.Write((ushort)maps.Length);
            foreach (var map in maps) map(this);
        }

        /// <summary>
        /// One map: regions as rectangles numbered from 1, with their target labels and gating
        /// variables; back, left and right labels, or null for none.
        /// </summary>
        public static Action<Script> Map(string back, string left, string right, params Tuple<Rectangle, string, ushort>[] regions) {
            return s => {
                byte[] map = new byte[800 * 600];
                for (int i = 0; i < regions.Length; i++)
                    for (int y = regions[i].Item1.Top; y < regions[i].Item1.Bottom; y++)
                        for (int x = regions[i].Item1.Left; x < regions[i].Item1.Right; x++)
                            map[y * 800 + x] = (byte)(i + 1);
                s.w.Write(800); s.w.Write(600); s.w.Write(map);
                s.Target(back).Target(left).Target(right);
                s.w.Write((byte)regions.Length);
                foreach (var r in regions) s.Target(r.Item2).U16(r.Item3);
            };
        }

        public Script Op(Op op) { w.Write((byte)op); return this; }
        public Script U16(ushort v) { w.Write(v); return this; }
        public Script I32(int v) { w.Write(v); return this; }
        public Script B(byte v) { w.Write(v); return this; }
        public Script S(string v) { w.Write(v); return this; }
        public Script Label(string name) { labels[name] = ms.Position; return this; }

        /// <summary>
        /// The position of a label, filled in on Save; null writes -1, no target.
        /// </summary>
        public Script Target(string label) {
            if (label != null) fixups.Add(new KeyValuePair<long, string>(ms.Position, label));
            w.Write(-1L);
            return this;
        }

        public Script Set(ushort variable, int value) { return Op(Dalrilin.Operation.Movl).U16(variable).I32(value); }

        public string Save() {
            foreach (var f in fixups) {
                ms.Position = f.Key;
                w.Write(labels[f.Value]);
            }
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }
    }

    /// <summary>
    /// Plays the real game: each frame, before the game's own update, the current step runs
    /// until it returns true, then the next one. After the last step the game runs on until it
    /// ends itself; a run longer than the time allowed fails.
    /// </summary>
    class Player : Dalrilin.Dalrilin {
        Func<bool>[] steps;
        int step;
        Stopwatch clock;
        double seconds;

        public Player(string chapter = null) {
            chapter_file = chapter;
            UpdateInterval = 1000;
        }

        public void Play(double seconds, params Func<bool>[] steps) {
            this.steps = steps;
            this.seconds = seconds;
            clock = Stopwatch.StartNew();
            Run();
        }

        protected override bool Update(Input i, long elapsed) {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("step " + step + " not reached");
            if (step < steps.Length && steps[step]()) step++;
            return base.Update(i, elapsed);
        }

        public object Scene { get { return Field(this, "scene", typeof(Dalrilin.Dalrilin)); } }

        public static object Field(object o, string name, Type type = null) {
            return (type ?? o.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>
        /// The scene's own state, by name.
        /// </summary>
        public string State { get { return Field(Scene, "state").ToString(); } }

        public bool In<T>() { return Scene is T && ((Dalrilin.Scene)Scene).Loaded; }

        /// <summary>
        /// On the title, skips the intro and starts a new game.
        /// </summary>
        public bool NewGame() { return In<StartScene>() && Press(Keys.Space, Keys.S); }

        public int Var(ushort id) { return GetVariable(id); }

        public Color Pixel(int x, int y) {
            Bitmap b = (Bitmap)Form.BackgroundImage;
            return b == null ? Color.Empty : b.GetPixel(x, y);
        }

        /// <summary>
        /// How many pixels of the rectangle are not black.
        /// </summary>
        public int Lit(int left, int top, int width, int height) {
            return Count(left, top, width, height, c => (c.ToArgb() & 0xFFFFFF) != 0);
        }

        public int Count(int left, int top, int width, int height, Func<Color, bool> which) {
            int n = 0;
            for (int y = top; y < top + height; y++)
                for (int x = left; x < left + width; x++)
                    if (which(Pixel(x, y))) n++;
            return n;
        }

        public bool KeyDown(Keys k) { TestGame.Raise(Form, "OnKeyDown", new KeyEventArgs(k)); return true; }
        public bool KeyUp(Keys k) { TestGame.Raise(Form, "OnKeyUp", new KeyEventArgs(k)); return true; }
        public bool Press(params Keys[] keys) { foreach (Keys k in keys) { KeyDown(k); KeyUp(k); } return true; }
        public bool Move(int x, int y) { TestGame.Raise(Form, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); return true; }

        public bool Click(int x, int y) {
            Move(x, y);
            TestGame.Raise(Form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            TestGame.Raise(Form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            return true;
        }

        /// <summary>
        /// A step that waits the given number of frames.
        /// </summary>
        public static Func<bool> Wait(int frames) { return () => --frames < 0; }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;
using ALREVIK;
using Xunit;
using Graphics = ALREVIK.Graphics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>
    /// A game whose loop runs the given step on its first update and then ends, so a test works
    /// with a live device and input from inside Run.
    /// </summary>
    class TestGame : Game {
        public Graphics G;
        public Input I;
        public Action<TestGame> Step;
        public int Released, Restored;

        public TestGame(int width, int height, bool window) : base(width, height, window) { }

        public static void Run(Action<TestGame> step, int width = 320, int height = 240, bool window = true) {
            using (TestGame game = new TestGame(width, height, window) { Step = step }) {
                game.Run();
            }
        }

        public Form Window { get { return Form; } }

        protected override void Init(Graphics g, Input i) { G = g; I = i; }
        protected override void Restore(Graphics g) { Restored++; }
        protected override void Release() { Released++; }
        protected override bool Update(Input i, long elapsed) { Step(this); return false; }
        protected override void Render(Graphics g, long elapsed) { }

        /// <summary>
        /// A pixel of what the window shows since the last Present.
        /// </summary>
        public int Pixel(int x, int y) {
            return ((Bitmap)Form.BackgroundImage).GetPixel(x, y).ToArgb();
        }

        public ManagedTexture Solid(int width, int height, int color) {
            ManagedTexture t = new ManagedTexture(G, width, height);
            int stride;
            int[] p = t.Lock(out stride);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    p[y * stride + x] = color;
            t.Unlock();
            return t;
        }

        public static void Raise(Control control, string method, EventArgs e) {
            control.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }
    }
}

/*
 * Exercises the ALREVIK engine through TestGame: the game loop, every DrawTexture overload, padded
 * texture memory, render targets, text, clip regions, device resets, keyboard and mouse input,
 * sound playback and the log file. Most tests run inside TestGame.Run and draw into the back
 * buffer between Begin and End. They then call Present and read single pixels back with game.Pixel
 * to check where colour landed. Input tests raise the window's protected event methods through
 * TestGame.Raise, then call Update on the device to take a snapshot before reading it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using ALREVIK;
using Microsoft.DirectX.DirectInput;
using Xunit;

namespace Tests {
    public class EngineTests {
        /// <summary>
        /// Opaque ARGB colours as ints; unchecked is needed because each value with the alpha byte
        /// set exceeds int.MaxValue.
        /// </summary>
        const int RED = unchecked((int)0xFFFF0000), GREEN = unchecked((int)0xFF00FF00), BLUE = unchecked((int)0xFF0000FF), BLACK = unchecked((int)0xFF000000);

        class LoopGame : TestGame {
            public int Inits, Updates, Renders;
            public LoopGame() : base(200, 100, true) { UpdateInterval = 1000; }
            protected override void Init(ALREVIK.Graphics g, Input i) { Inits++; }
            /// <summary>
            /// Returns true, true, then false, so the loop runs three updates; the test expects a
            /// render only after the two that returned true.
            /// </summary>
            protected override bool Update(Input i, long elapsed) { return ++Updates < 3; }
            protected override void Render(ALREVIK.Graphics g, long elapsed) { Renders++; }
        }

        [Fact]
        public void RunCallsInitOnceThenUpdatesUntilFalseAndClosesTheWindow() {
            using (LoopGame game = new LoopGame()) {
                Assert.Equal(new Size(200, 100), game.Window.ClientSize);
                game.Run();
                Assert.Equal(1, game.Inits);
                Assert.Equal(3, game.Updates);
                Assert.Equal(2, game.Renders);
                // Run is expected to close the window once Update returns false.
                Assert.False(game.Window.Created);
            }
        }

        [Fact]
        public void ClearAndEveryDrawTextureOverload() {
            TestGame.Run(game => {
                var g = game.G;
                var t = game.Solid(4, 4, RED);
                // The later Clear with a rectangle blackens only 100x100 at the origin, so (150,
                // 150) keeps the blue from the full clear.
                g.Clear(BLUE);
                g.Clear(BLACK, new[] { new Rectangle(0, 0, 100, 100) });
                g.Begin();
                g.DrawTexture(t, 10, 10);
                // A white texture (-1 is 0xFFFFFFFF) drawn with GREEN comes out green, so the
                // colour argument tints the texels.
                g.DrawTexture(game.Solid(4, 4, -1), 20, 10, GREEN);
                // Only the 2x2 source corner is drawn at (30, 10), so x 31 is red and x 32, where
                // a third column would be, is black.
                g.DrawTexture(t, new Rectangle(0, 0, 2, 2), 0, 0, 1, 1, 0, 30, 10, -1);
                g.DrawTexture(t, 2, 2, 2, 2, 0, 50, 50, -1);
                // Scaled 1 by 3 at (60, 10), the 4x4 texture covers x 60 to 63 and y 10 to 21,
                // hence red at (60, 21) and black at (64, 11).
                g.DrawTexture(t, 0, 0, 1, 3, 0, 60, 10, -1);
                g.DrawTexture(t, 0, 0, 1, (float)Math.PI / 2, 80, 10, -1);
                // Stretches the whole texture into 12x8 at (10, 30), so x runs to 21 and y to 37;
                // (22, 38) is the first pixel past both edges.
                g.DrawTexture(t, new RectangleF(10, 30, 12, 8), t.Rect, -1);
                // Alpha 0x7F is about half of 0xFF, so red blended over the black clear gives a
                // red channel near 127 and no green.
                g.DrawTexture(t, 40, 30, 0x7FFFFFFF);
                g.End();
                g.Present();
                Assert.Equal(BLUE, game.Pixel(150, 150));
                Assert.Equal(RED, game.Pixel(13, 13));
                Assert.Equal(GREEN, game.Pixel(21, 11));
                Assert.Equal(BLACK, game.Pixel(19, 11));
                Assert.Equal(RED, game.Pixel(31, 11));
                Assert.Equal(BLACK, game.Pixel(32, 11));
                // Scaled by 2 about the centre (2, 2), which lands on (50, 50).
                Assert.Equal(RED, game.Pixel(46, 46));
                Assert.Equal(RED, game.Pixel(53, 53));
                Assert.Equal(BLACK, game.Pixel(55, 55));
                Assert.Equal(RED, game.Pixel(60, 21));
                Assert.Equal(BLACK, game.Pixel(64, 11));
                // A quarter turn puts the texture to the left of x 80.
                Assert.Equal(RED, game.Pixel(77, 11));
                Assert.Equal(BLACK, game.Pixel(81, 11));
                Assert.Equal(RED, game.Pixel(21, 37));
                Assert.Equal(BLACK, game.Pixel(22, 38));
                Color half = Color.FromArgb(game.Pixel(41, 31));
                Assert.InRange(half.R, 120, 135);
                Assert.Equal(0, half.G);
            });
        }

        [Fact]
        public void TexturesFromFileStreamAndBlankArePaddedToPowersOfTwo() {
            // A 100x50 lime PNG on disk; Color.Lime is 0, 255, 0, the same as GREEN.
            string path = Path.Combine(Path.GetTempPath(), "alrevik_texture.png");
            using (Bitmap b = new Bitmap(100, 50)) {
                using (var gr = System.Drawing.Graphics.FromImage(b)) gr.Clear(Color.Lime);
                b.Save(path, ImageFormat.Png);
            }
            TestGame.Run(game => {
                var file = new ManagedTexture(game.G, path);
                Assert.Equal(new Rectangle(0, 0, 100, 50), file.Rect);
                int stride;
                int[] pixels = file.Lock(out stride);
                // Width 100 and height 50 round up to 128 and 64, the next powers of two. Rect
                // keeps the image size while Lock exposes the padded buffer, indexed as y * stride
                // + x.
                Assert.Equal(128, stride);
                Assert.Equal(128 * 64, pixels.Length);
                Assert.Equal(GREEN, pixels[49 * stride + 99]);
                // The first padding texel, just right of the image on its last row, reads as zero.
                Assert.Equal(0, pixels[49 * stride + 100]);
                file.Unlock();
                ManagedTexture stream;
                using (var s = File.OpenRead(path)) stream = new ManagedTexture(game.G, s, 100, 50);
                // A blank 3x5 texture pads to 4x8, 32 texels; the blue written at row 1, column 2
                // shows at (202, 1) once the texture is drawn at (200, 0).
                var blank = new ManagedTexture(game.G, 3, 5);
                int[] bp = blank.Lock(out stride);
                Assert.Equal(4 * 8, bp.Length);
                bp[1 * stride + 2] = BLUE;
                blank.Unlock();
                game.G.Begin();
                game.G.DrawTexture(stream, 0, 0);
                game.G.DrawTexture(blank, 200, 0);
                game.G.End();
                game.G.Present();
                Assert.Equal(GREEN, game.Pixel(99, 49));
                Assert.Equal(BLUE, game.Pixel(202, 1));
            });
        }

        [Fact]
        public void SourceRectangleIsClippedToTheImageSoPaddingNeverShows() {
            TestGame.Run(game => {
                var t = new ManagedTexture(game.G, 3, 3);
                int stride;
                int[] p = t.Lock(out stride);
                // Fills every texel of the padded 4x4 buffer, padding included, so any padding
                // that reached the screen would show red.
                for (int i = 0; i < p.Length; i++) p[i] = RED;
                t.Unlock();
                game.G.Clear(BLACK);
                game.G.Begin();
                // The 4x4 source is clipped to the 3x3 image, leaving (13, 13) black; the source
                // at (5, 5) lies wholly outside the image and draws nothing.
                game.G.DrawTexture(t, new Rectangle(0, 0, 4, 4), 0, 0, 1, 1, 0, 10, 10, -1);
                game.G.DrawTexture(t, new Rectangle(5, 5, 2, 2), 0, 0, 1, 1, 0, 20, 20, -1);
                game.G.End();
                game.G.Present();
                Assert.Equal(RED, game.Pixel(12, 12));
                Assert.Equal(BLACK, game.Pixel(13, 13));
                Assert.Equal(BLACK, game.Pixel(20, 20));
            });
        }

        [Fact]
        public void RenderTargetTextureIsDrawnToAndThenDrawn() {
            TestGame.Run(game => {
                var g = game.G;
                // The target is filled red with a green 4x4 corner, then drawn to the back buffer
                // at (100, 100); (120, 120) lies past its 16 pixels.
                var target = new RenderTargetTexture(g, 16, 16);
                g.SetRenderTarget(target);
                g.Clear(RED);
                g.Begin();
                g.DrawTexture(game.Solid(4, 4, GREEN), 0, 0);
                g.End();
                // Passing null sends drawing back to the back buffer before it is cleared and the
                // target is drawn on it.
                g.SetRenderTarget(null);
                g.Clear(BLACK);
                g.Begin();
                g.DrawTexture(target, 100, 100);
                g.End();
                g.Present();
                Assert.Equal(GREEN, game.Pixel(101, 101));
                Assert.Equal(RED, game.Pixel(110, 110));
                Assert.Equal(BLACK, game.Pixel(120, 120));
            });
        }

        /// <summary>
        /// Counts the pixels inside r that are not opaque black.
        /// </summary>
        static int Lit(TestGame game, Rectangle r) {
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    if (game.Pixel(x, y) != BLACK) n++;
            return n;
        }

        [Fact]
        public void TextInARectangleWrapsAndTextAtAPointIsDrawnThere() {
            TestGame.Run(game => {
                var g = game.G;
                var font = new D3DXFont(g, "DejaVu Sans", 16);
                g.Clear(BLACK);
                g.Begin();
                // Three words in a 60-pixel-wide box need more than one line: both the first and
                // second 20-pixel bands must have lit pixels, and nothing may spill right of x 60.
                g.DrawText("wrap wrap wrap", font, new Rectangle(0, 0, 60, 100), -1);
                g.DrawText("point", font, 200, 150, GREEN);
                g.End();
                g.Present();
                Assert.True(Lit(game, new Rectangle(0, 0, 60, 20)) > 0);
                Assert.True(Lit(game, new Rectangle(0, 20, 60, 20)) > 0);
                Assert.Equal(0, Lit(game, new Rectangle(60, 0, 100, 40)));
                Assert.True(Lit(game, new Rectangle(200, 150, 50, 20)) > 0);
                // The point text must start at (200, 150): the area above it and to its left stays
                // dark.
                Assert.Equal(0, Lit(game, new Rectangle(150, 130, 50, 20)));
                font.Dispose();
            });
        }

        [Fact]
        public void RegionsLimitDrawingInsideAndReversedRegionsOutside() {
            TestGame.Run(game => {
                var g = game.G;
                var t = game.Solid(320, 240, RED);
                Action draw = () => { g.Clear(BLACK); g.Begin(); g.DrawTexture(t, 0, 0); g.End(); g.Present(); };
                // With Regions set, drawing only reaches inside them; ReversedRegions turns that
                // round, and null Regions lets the whole texture through.
                g.Regions = new[] { new Rectangle(10, 10, 20, 20) };
                draw();
                Assert.Equal(RED, game.Pixel(15, 15));
                Assert.Equal(BLACK, game.Pixel(50, 50));
                g.ReversedRegions = true;
                draw();
                Assert.Equal(BLACK, game.Pixel(15, 15));
                Assert.Equal(RED, game.Pixel(50, 50));
                g.ReversedRegions = false;
                g.Regions = null;
                draw();
                Assert.Equal(RED, game.Pixel(50, 50));
            });
        }

        [Fact]
        public void FullScreenAndBackResetTheDevice() {
            TestGame.Run(game => {
                Assert.True(game.Windowed);
                // With these arguments the test expects windowed mode and a 640x480 ScreenRect,
                // and GetGraphics returns the same Graphics as G.
                Assert.Equal(new Rectangle(0, 0, 640, 480), game.ScreenRect);
                Assert.Same(game.G, game.GetGraphics());
                // Leaving windowed mode is expected to release and restore device resources once
                // each; going back restores them a second time.
                game.Windowed = false;
                Assert.False(game.G.Windowed);
                Assert.Equal(1, game.Released);
                Assert.Equal(1, game.Restored);
                game.Windowed = true;
                Assert.Equal(2, game.Restored);
                var t = game.Solid(640, 480, RED);
                // After both resets the regions still clip, the window has a fixed single border
                // and a 640x480 client area, and the Graphics client rectangle matches ScreenRect.
                game.G.Regions = new[] { new Rectangle(10, 10, 20, 20) };
                game.G.Clear(BLACK); game.G.Begin(); game.G.DrawTexture(t, 0, 0); game.G.End(); game.G.Present();
                Assert.Equal(RED, game.Pixel(15, 15));
                Assert.Equal(BLACK, game.Pixel(50, 50));
                Assert.Equal(FormBorderStyle.FixedSingle, game.Window.FormBorderStyle);
                Assert.Equal(new Size(640, 480), game.Window.ClientSize);
                Assert.Equal(game.ScreenRect, game.G.ClientRect);
            }, 600, 400, false);
        }

        [Fact]
        public void KeyboardReadsTheKeysHeldOnTheWindow() {
            TestGame.Run(game => {
                var keyboard = new ALREVIK.Keyboard(game.I, Guid.Empty);
                // Key state is a snapshot taken by Update: a key released after an Update still
                // reads as held until the next Update.
                TestGame.Raise(game.Window, "OnKeyDown", new KeyEventArgs(Keys.Space));
                keyboard.Update();
                Assert.True(keyboard[Key.Space]);
                Assert.False(keyboard[Key.A]);
                TestGame.Raise(game.Window, "OnKeyUp", new KeyEventArgs(Keys.Space));
                Assert.True(keyboard[Key.Space]);
                keyboard.Update();
                Assert.False(keyboard[Key.Space]);
                // Deactivating the window does not stop later key presses from being read.
                TestGame.Raise(game.Window, "OnDeactivate", EventArgs.Empty);
                TestGame.Raise(game.Window, "OnKeyDown", new KeyEventArgs(Keys.Space));
                keyboard.Update();
                Assert.True(keyboard[Key.Space]);
            });
        }

        [Fact]
        public void MouseReadsButtonsMovementAndPosition() {
            TestGame.Run(game => {
                var mouse = new ALREVIK.Mouse(game.I, Guid.Empty);
                // The two moves, from (10, 10) to (15, 13), give X 5 and Y 3 on Update; with no
                // further movement, the next Update gives X 0.
                TestGame.Raise(game.Window, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 10, 10, 0));
                TestGame.Raise(game.Window, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 15, 13, 0));
                TestGame.Raise(game.Window, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 15, 13, 0));
                mouse.Update();
                // Buttons are indexed by casting to Key: 1 is the right button pressed here, 0
                // stays up, and an index out of range such as 99 reads false.
                Assert.False(mouse[(Key)0]);
                Assert.True(mouse[(Key)1]);
                Assert.False(mouse[(Key)99]);
                Assert.Equal(5, mouse.X);
                Assert.Equal(3, mouse.Y);
                // Position matches the screen cursor, and ClientPosition is the same point in
                // window coordinates.
                Assert.Equal(Cursor.Position, mouse.Position);
                Assert.Equal(game.Window.PointToClient(Cursor.Position), mouse.ClientPosition);
                mouse.Update();
                Assert.Equal(0, mouse.X);
            });
        }

        [Fact]
        public void SoundPlayerOpensPlaysAndStops() {
            // Before Open, Play does nothing, and opening a missing file throws. With this empty
            // temp file open, Play(false) leaves Playing false, Play(true) sets it, and Stop
            // clears it.
            string path = Path.GetTempFileName();
            using (var player = new ALREVIK.SoundPlayer()) {
                player.Play(true);
                Assert.False(player.Playing);
                Assert.ThrowsAny<Exception>(() => player.Open(path + ".missing"));
                player.Open(path);
                Assert.Equal(path, player.File);
                player.Play(false);
                Assert.False(player.Playing);
                player.Play(true);
                Assert.True(player.Playing);
                player.Stop();
                Assert.False(player.Playing);
            }
        }

        [Fact]
        public void WriteLogAppendsATimedLine() {
            // WriteLog writes log.txt in the current directory, which is process-wide; the finally
            // restores it even if a write throws, so later tests see the old directory.
            string old = Environment.CurrentDirectory;
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alrevik_log")).FullName;
            File.Delete(Path.Combine(dir, "log.txt"));
            Environment.CurrentDirectory = dir;
            try {
                Utils.WriteLog("first");
                Utils.WriteLog("second");
            } finally {
                Environment.CurrentDirectory = old;
            }
            string[] lines = File.ReadAllLines(Path.Combine(dir, "log.txt"));
            Assert.Equal(2, lines.Length);
            // The file was deleted first, so two lines mean WriteLog appends; each line is the
            // message after a bracketed time stamp.
            Assert.Matches(@"^\[.+\] second$", lines[1]);
        }
    }
}

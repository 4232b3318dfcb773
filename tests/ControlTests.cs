/*
 * Drives the Dalrilin controls directly, with no window or game loop. Mouse events go to a
 * ControlEventManager or to single controls, and each test calls Update by hand to advance time.
 * Each test then reads back a shared event log, the State property or the chosen values. Together
 * they fix how hit testing picks a control, how text and image effects move between Busy, Wait and
 * Stop, and how a clickable map reports and accepts regions.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Dalrilin;
using Xunit;
using Button = Dalrilin.Button;
using TextBox = Dalrilin.TextBox;

namespace Tests {
    public class ControlTests {
        /// <summary>
        /// Builds a mouse event with one click and no wheel movement; the left button is the
        /// default, and plain moves pass MouseButtons.None.
        /// </summary>
        static MouseEventArgs At(int x, int y, MouseButtons b = MouseButtons.Left) {
            return new MouseEventArgs(b, 1, x, y, 0);
        }

        [Fact]
        public void MouseEventsGoToTheTopmostEnabledClickableControl() {
            var log = new List<string>();
            var cem = new ControlEventManager();
            // Each button logs its clicks, entries and exits under its own name into the one
            // shared list, so the final list shows which control got each event and in what order.
            Button Add(string name, Rectangle r, bool enabled = true) {
                var b = new Button(r, null, null, null) { Enabled = enabled };
                b.OnMouseClick += (s, e) => log.Add(name + " click");
                b.OnMouseEnter += (s, e) => log.Add(name + " enter");
                b.OnMouseLeave += (s, e) => log.Add(name + " leave");
                cem.Add(b);
                return b;
            }
            Add("under", new Rectangle(0, 0, 100, 100));
            // Added after under and overlapping it from (50, 50), so (60, 60) lies on both; the
            // log shows the later one receives the events there.
            var top = Add("top", new Rectangle(50, 50, 100, 100));
            // The disabled button and the ImageBox after it both cover every test point, yet the
            // buttons below still receive the events and neither appears in the log.
            Add("disabled", new Rectangle(0, 0, 200, 200), false);
            cem.Add(new ImageBox(new Rectangle(0, 0, 200, 200)));
            cem.MouseMove(At(10, 10, MouseButtons.None));
            cem.MouseMove(At(60, 60, MouseButtons.None));
            cem.MouseDown(At(60, 60));
            Assert.Equal(Dalrilin.ButtonState.Down, top.ButtonState);
            cem.MouseUp(At(60, 60));
            // A press on top that is released at (10, 10) gives no click, and the right-button
            // press and release that follow give none either; after the first click the only
            // events are top leaving and under entering.
            cem.MouseDown(At(60, 60));
            cem.MouseUp(At(10, 10));
            cem.MouseDown(At(10, 10, MouseButtons.Right));
            cem.MouseUp(At(10, 10, MouseButtons.Right));
            Assert.Equal(new[] { "under enter", "under leave", "top enter", "top click", "top leave", "under enter" }, log);
        }

        [Fact]
        public void TextBoxIsBusyWhileRevealingWaitsWhenShownAndStopsOnClick() {
            // At speed 0.5 the two characters added below take four updates to reveal, since 2 /
            // 0.5 = 4: the third update still finds the box Busy and the fourth turns it to Wait.
            var box = new TextBox(new Rectangle(0, 0, 100, 100), SystemFonts.DefaultFont) { Speed = 0.5f };
            Assert.Equal(ControlState.Stop, box.State);
            // A click with nothing shown is ignored; the click handler takes null as its argument
            // here.
            box.MouseClick(null);
            Assert.Equal(ControlState.Stop, box.State);
            box.Add("ab");
            Assert.Equal(ControlState.Busy, box.State);
            box.Update(null, 0);
            box.Update(null, 0);
            box.Update(null, 0);
            Assert.Equal(ControlState.Busy, box.State);
            box.Update(null, 0);
            Assert.Equal(ControlState.Wait, box.State);
            // With new text added while waiting, one click still leaves the box in Wait, and only
            // the second click stops it.
            box.Add("c");
            box.MouseClick(null);
            Assert.Equal(ControlState.Wait, box.State);
            box.MouseClick(null);
            Assert.Equal(ControlState.Stop, box.State);
            // At speed zero a single update reveals the added text, so the box reaches Wait at
            // once; Clear then returns it to Stop.
            box.Speed = 0f;
            box.Add("d");
            box.Update(null, 0);
            Assert.Equal(ControlState.Wait, box.State);
            box.Clear();
            Assert.Equal(ControlState.Stop, box.State);
        }

        [Fact]
        public void ImageBoxIsBusyUntilItsEffectIsDone() {
            var image = new Dalrilin.Image(1, null);
            // Enabled from construction, unlike the map box below, which stays disabled until it
            // has a map.
            var box = new ImageBox(new Rectangle(0, 0, 800, 600)) { Speed = 0.5f };
            Assert.True(box.Enabled);
            // With no effect the picture is placed at once and the box never becomes Busy.
            box.Display(image, 3, 4, ImageBoxEffect.None);
            Assert.Equal(ControlState.Stop, box.State);
            Assert.Equal(new Point(3, 4), box.ImagePosition);
            // At speed 0.5 the wipe to no image is still Busy after one update and ends on the
            // second, leaving Image null; at speed zero a fade finishes on its first update.
            box.Display(null, 0, 0, ImageBoxEffect.WipeToLeft);
            Assert.Equal(ControlState.Busy, box.State);
            box.Update(null, 0);
            Assert.Equal(ControlState.Busy, box.State);
            box.Update(null, 0);
            Assert.Equal(ControlState.Stop, box.State);
            Assert.Null(box.Image);
            box.Speed = 0f;
            box.Display(image, 0, 0, ImageBoxEffect.Fade);
            box.Update(null, 0);
            Assert.Equal(ControlState.Stop, box.State);
            Assert.Same(image, box.Image);
        }

        [Fact]
        public void MapBoxWaitsForAClickOnACountingRegionAndGatedRegionsNeedTheirVariable() {
            using (var game = new Dalrilin.Dalrilin()) {
                // Row-major 2x2 map: local (0, 0) holds 0, (1, 0) holds 1, (0, 1) holds 2 and (1,
                // 1) holds 3. Region 1 leads to 100 with variable 0, region 2 leads to 200 only
                // while variable 7 is set, and 3 has no branch.
                byte[] pixels = { 0, 1, 2, 3 };
                var map = new ClickableMap(2, 2, pixels, game) { Back = -1 };
                map.AddBranch(1, 100, 0);
                map.AddBranch(2, 200, 7);
                var box = new ClickableMapBox(new Rectangle(10, 10, 2, 2));
                Assert.False(box.Enabled);
                box.SetMap(map);
                Assert.True(box.Enabled);
                Assert.Equal(ControlState.Busy, box.State);
                // Screen (10, 10) is local (0, 0), value 0; (10, 11) is region 2 while variable 7
                // is still 0; (11, 11) is the unbranched 3; (12, 12) lies outside the box. None is
                // accepted, so Value stays 0 and the box stays Busy.
                foreach (Point p in new[] { new Point(10, 10), new Point(10, 11), new Point(11, 11), new Point(12, 12) }) {
                    box.MouseClick(At(p.X, p.Y));
                    Assert.Equal(0, box.Value);
                    Assert.Equal(ControlState.Busy, box.State);
                }
                // Once variable 7 is nonzero, hovering region 2 reports it and leaving resets
                // Value to 0. A click then finishes with region 2's destination.
                game.variables[7] = 1;
                box.MouseMove(At(10, 11, MouseButtons.None));
                Assert.Equal(2, box.Value);
                box.MouseLeave(At(10, 11, MouseButtons.None));
                Assert.Equal(0, box.Value);
                box.MouseClick(At(10, 11));
                Assert.Equal(ControlState.Stop, box.State);
                Assert.Equal(200, box.Destination);
                box.UnsetMap();
                Assert.False(box.Enabled);
                Assert.Null(box.Map);
            }
        }
    }
}

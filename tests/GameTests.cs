/*
 * Plays the whole Dalrilin game through Player, which runs the real loop and calls the current
 * step on each frame until it returns true. Each test writes a small script with Script and passes
 * its path as the chapter file. It then starts a new game from the title and checks pixels, scene
 * types, scene state and script variables as the script runs. Steps join a condition to an action
 * with &&, so a key press or click happens only on the first frame its condition holds. The last
 * step mostly presses Escape to end the run within the time limit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dalrilin;
using Xunit;
using Op = Dalrilin.Operation;

namespace Tests {
    public class GameTests {
        /// <summary>
        /// The title text colour; Near allows a difference under 8 per channel, so blended or
        /// filtered pixels still match.
        /// </summary>
        static readonly Color TITLE = Color.FromArgb(0xE0, 0xC0, 0x40);

        static bool Near(Color a, Color b) {
            return Math.Abs(a.R - b.R) < 8 && Math.Abs(a.G - b.G) < 8 && Math.Abs(a.B - b.B) < 8;
        }

        /// <summary>
        /// A 100x100 square region at (x, y) with its target label and gating variable; 0 is used
        /// for a region that needs no variable.
        /// </summary>
        static Tuple<Rectangle, string, ushort> Region(int x, int y, string target, ushort variable = 0) {
            return Tuple.Create(new Rectangle(x, y, 100, 100), target, variable);
        }

        [Fact]
        public void SplashFadesInAndOutThenSkyTitleAndButtonAndEscapeQuits() {
            var splash = new List<int>();
            using (var p = new Player()) {
                Assert.Equal(new Size(800, 600), p.ScreenRect.Size);
                // The first step samples the red of (110, 300) on every frame of the splash until
                // the title appears; the second waits for the start button's green and quits.
                p.Play(20,
                    () => { splash.Add(p.Pixel(110, 300).R); return Near(p.Pixel(400, 230), TITLE); },
                    () => Near(p.Pixel(400, 375), Color.FromArgb(0x40, 0xA0, 0x40)) && p.Press(Keys.Escape));
                // The second sample is already faintly lit, some frame falls mid-fade, and the
                // brightest reaches 0xC0, so the splash builds up over several frames rather than
                // appearing at once.
                Assert.InRange(splash[1], 1, 10);
                Assert.Contains(splash, r => r > 20 && r < 170);
                Assert.Equal(0xC0, splash.Max());
                Assert.True(Near(p.Pixel(10, 10), Color.FromArgb(0x2A, 0x4A, 0x7A)));
            }
        }

        [Fact]
        public void TheStartButtonRunsScriptBinAndSRunsTheChapterFile() {
            using (var p = new Player()) {
                // Space is held down on the title; once the title shows, clicking the button at
                // (400, 375) must reach the main scene with text lit in both the band at y 400 and
                // the band at y 440.
                p.Play(20,
                    () => p.In<StartScene>() && p.KeyDown(Keys.Space),
                    () => Near(p.Pixel(400, 230), TITLE) && p.Click(400, 375),
                    () => p.In<MainScene>() && p.Lit(100, 400, 600, 40) > 0 && p.Lit(100, 440, 600, 60) > 0 && p.Press(Keys.Escape));
            }
            // A chapter that only sets variable 1 to 7 and ends: NewGame must run it and reach
            // EndScene with the variable kept.
            string chapter = new Script().Set(1, 7).Op(Op.End).Save();
            using (var p = new Player(chapter)) {
                p.Play(20,
                    p.NewGame,
                    () => p.In<EndScene>() && p.Press(Keys.Escape));
                Assert.Equal(7, p.Var(1));
            }
        }

        [Fact]
        public void TextIsRevealedShownWholeOnInputAndMovesOn() {
            // Variable 1 is set to 1, 2 and 3 after each stage, so the steps can tell which
            // commands the script has passed.
            string script = new Script()
                .Op(Op.Setn).S("NAME").Op(Op.Addt).S("TEXT TEXT TEXT").Set(1, 1)
                .Op(Op.Addm).S("CYAN").Set(1, 2).Op(Op.Clrt).Op(Op.Clrn).Op(Op.Wait).B(1).Set(1, 3)
                .Op(Op.Addc).S("MORE").Op(Op.End).Save();
            int partly = 0, cyan = 0, waited = 0;
            using (var p = new Player(script)) {
                // The first step waits for text to start showing and records how much is lit. A
                // first Return only completes the reveal: more is lit while variable 1 is still 0.
                // A second Return moves on, and a click moves on past the cyan line. With text and
                // name cleared, each frame checks the text area is dark and counts frames until
                // variable 1 reaches 3. Finally two Spaces pass the last text.
                p.Play(20, p.NewGame,
                    () => p.In<MainScene>() && p.Lit(100, 440, 600, 60) > 0,
                    () => { partly = p.Lit(100, 440, 600, 60); return p.Press(Keys.Return); },
                    Player.Wait(1),
                    () => p.Lit(100, 440, 600, 60) > partly && p.Var(1) == 0 && p.Press(Keys.Return),
                    () => p.Var(1) == 1 && p.Click(400, 300),
                    Player.Wait(1),
                    () => { cyan = p.Count(100, 440, 600, 60, c => c.R < 80 && c.G > 200 && c.B > 200); return p.Press(Keys.Space); },
                    () => p.Var(1) == 2,
                    () => { Assert.Equal(0, p.Lit(100, 400, 600, 100)); waited++; return p.Var(1) == 3; },
                    () => p.Lit(100, 440, 600, 60) > 0 && p.Press(Keys.Space, Keys.Space),
                    () => p.In<EndScene>() && p.Press(Keys.Escape));
            }
            Assert.True(partly > 0);
            Assert.True(cyan > 0);
            // waited counts the frames of the Wait command, including the frame where variable 1
            // turns 3; the argument 1 is expected to hold the script for 30 to 32 of them.
            Assert.InRange(waited, 30, 32);
        }

        [Fact]
        public void PicturesShowOnLayersWithTheirEffects() {
            Color red = Color.FromArgb(255, 0, 0), blue = Color.FromArgb(0, 0, 255);
            // Each Setp takes an image number, x, y, a layer byte and an effect: red on layer 0 at
            // once, blue fading in on layer 1, red wiping right on layer 2 and left on layer 3.
            // Clrp then fades out layer 0.
            string script = new Script(null, new[] { red, blue })
                .Op(Op.Setp).U16(1).I32(100).I32(100).B(0).B((byte)ImageBoxEffect.None).Set(1, 1)
                .Op(Op.Setp).U16(2).I32(0).I32(0).B(1).B((byte)ImageBoxEffect.Fade).Set(1, 2)
                .Op(Op.Setp).U16(1).I32(440).I32(0).B(2).B((byte)ImageBoxEffect.WipeToRight).Set(1, 3)
                .Op(Op.Setp).U16(1).I32(700).I32(0).B(3).B((byte)ImageBoxEffect.WipeToLeft).Set(1, 4)
                .Op(Op.Clrp).B(0).B((byte)ImageBoxEffect.Fade).Set(1, 5).Op(Op.End).Save();
            using (var p = new Player(script)) {
                // Checks made mid-effect catch each transition in progress. During the fade the
                // blue lies between 20 and 230. During the right-moving wipe only x 442 is red,
                // and during the left-moving one only x 730. Once all are done, the first red at
                // (120, 120) stays until Clrp fades it.
                p.Play(20, p.NewGame,
                    () => p.Var(1) == 1 && p.Pixel(120, 120) == red,
                    () => p.Pixel(10, 10).B > 20 && p.Pixel(10, 10).B < 230,
                    () => p.Var(1) == 2 && p.Pixel(10, 10) == blue,
                    () => p.Pixel(442, 1) == red && p.Pixel(490, 1).R == 0,
                    () => p.Var(1) == 3 && p.Pixel(490, 1) == red,
                    () => p.Pixel(730, 1) == red && p.Pixel(702, 1).R == 0,
                    () => p.Var(1) == 4 && p.Pixel(702, 1) == red && p.Pixel(120, 120) == red,
                    () => p.Var(1) == 5 && p.Pixel(120, 120).R == 0,
                    () => p.In<EndScene>() && p.Press(Keys.Escape));
            }
        }

        [Fact]
        public void MusicLoopsUntilStoppedAndSoundsPlay() {
            // 19 characters: were its length read as a command, it would be Clrp.
            string music = Path.GetTempFileName(), sound = "sound/effect001.mp3";
            // The effect file sits in a relative sound folder under the current directory and is
            // created empty; the finally deletes it.
            Directory.CreateDirectory("sound");
            File.WriteAllBytes(sound, new byte[0]);
            var s = new Script().Op(Op.PlyM).S(music);
            // Six effect plays come before variable 1 is set; by then the first effect player
            // holds the file and is expected to be idle.
            for (int i = 0; i < 6; i++) s.Op(Op.PlyS).S(sound);
            string script = s.Set(1, 1).Op(Op.Addt).S("A").Op(Op.PlyS).S(sound).Op(Op.StpM).Op(Op.Addt).S("B").Op(Op.End).Save();
            try {
                using (var p = new Player(script)) {
                    Func<ALREVIK.SoundPlayer> bgm = () => (ALREVIK.SoundPlayer)Player.Field(p.Scene, "bgm");
                    Func<ALREVIK.SoundPlayer[]> se = () => (ALREVIK.SoundPlayer[])Player.Field(p.Scene, "se");
                    // Two Returns take the script past text A, and the last check waits for StpM
                    // to have stopped the music before quitting.
                    p.Play(20, p.NewGame,
                        () => p.In<MainScene>() && p.Var(1) == 1 && bgm().Playing && se()[0].File == sound && !se()[0].Playing,
                        // With every effect player busy, the next PlyS is skipped and the script goes on.
                        () => se().All(x => { x.Open(sound); x.Play(true); return true; }) && p.Press(Keys.Return, Keys.Return),
                        () => !bgm().Playing && p.Press(Keys.Escape));
                }
            } finally {
                File.Delete(sound);
            }
        }

        [Fact]
        public void VariablesArithmeticAndBranches() {
            // Variable 12 goes 17, +5 = 22, *5 = 110, -5 = 105, /5 = 21. Variable 13 goes 7, +3 =
            // 10, *4 = 40, -5 = 35, /2 = 17, the division dropping the half. Variables 14 and 15
            // get 17 mod 5 = 2 and 17 mod 4 = 1.
            var s = new Script().Set(10, 17).Set(11, 5)
                .Op(Op.Movv).U16(12).U16(10).Op(Op.Addv).U16(12).U16(11).Op(Op.Mulv).U16(12).U16(11)
                .Op(Op.Subv).U16(12).U16(11).Op(Op.Divv).U16(12).U16(11)
                .Set(13, 7).Op(Op.Addl).U16(13).I32(3).Op(Op.Mull).U16(13).I32(4)
                .Op(Op.Subl).U16(13).I32(5).Op(Op.Divl).U16(13).I32(2)
                .Set(14, 17).Op(Op.Modv).U16(14).U16(11).Set(15, 17).Op(Op.Modl).U16(15).I32(4)
                .Op(Op.Ifle).U16(10).I32(17).Target("1").Set(20, 1)
                .Label("1").Op(Op.Ifle).U16(10).I32(16).Target("bad").Op(Op.Ifln).U16(10).I32(16).Target("2").Set(20, 2)
                .Label("2").Op(Op.Ifln).U16(10).I32(17).Target("bad").Op(Op.Ifll).U16(11).I32(6).Target("3").Set(20, 3)
                .Label("3").Op(Op.Ifll).U16(11).I32(5).Target("bad").Op(Op.Iflg).U16(11).I32(4).Target("4").Set(20, 4)
                .Label("4").Op(Op.Iflg).U16(11).I32(5).Target("bad").Op(Op.Jump).Target("5").Set(20, 5)
                .Label("5").Set(21, 1).Op(Op.End)
                .Label("bad").Set(20, 9).Op(Op.End);
            using (var p = new Player(s.Save())) {
                p.Play(20, p.NewGame, () => p.In<EndScene>() && p.Press(Keys.Escape));
                Assert.Equal(21, p.Var(12));
                Assert.Equal(17, p.Var(13));
                Assert.Equal(2, p.Var(14));
                Assert.Equal(1, p.Var(15));
                // In each branch pair the first test holds and jumps over a Set(20, ...), and the
                // second, aimed at bad, falls through. The tests are 17 equal to 17, 17 not equal
                // to 16, 5 less than 6 and 5 greater than 4. The plain Jump skips Set(20, 5) and
                // lands on Set(21, 1), so variable 20 stays 0.
                Assert.Equal(0, p.Var(20));
                Assert.Equal(1, p.Var(21));
            }
        }

        [Fact]
        public void ItemsAreTakenDroppedSelectedAndTested() {
            Color red = Color.FromArgb(255, 0, 0), green = Color.FromArgb(0, 255, 0);
            // Item 1 is kept and item 2 taken and then dropped, so the first Ifio falls through
            // and the second jumps to has, skipping Set(20, 1). Map 1 then waits in Search, with
            // back leading to the Ifiu test.
            var s = new Script(new[] { red, green }, null, Script.Map("back", null, null))
                .Op(Op.Geti).U16(1).Op(Op.Geti).U16(2).Op(Op.Deli).U16(2)
                .Op(Op.Ifio).U16(2).Target("bad").Op(Op.Ifio).U16(1).Target("has").Set(20, 1)
                .Label("has").Op(Op.Map).U16(1)
                .Label("back").Op(Op.Ifiu).U16(1).Target("used").Set(20, 2).Op(Op.End)
                .Label("used").Set(21, 1).Op(Op.End)
                .Label("bad").Set(20, 9).Op(Op.End);
            using (var p = new Player(s.Save())) {
                // The item bar shows item 1 red at (100, 540) and no green for the dropped item. A
                // first click on the item makes red appear beside the mouse at (310, 310), a
                // second removes it and a third brings it back. Down then takes the map's back
                // target, where Ifiu finds item 1 selected and jumps to used.
                p.Play(20, p.NewGame,
                    () => p.In<MainScene>() && p.State == "Search",
                    Player.Wait(1),
                    () => p.Pixel(100, 540) == red && p.Pixel(180, 540) != green && p.Click(100, 540) && p.Move(300, 300),
                    Player.Wait(1),
                    () => p.Pixel(310, 310) == red && p.Click(100, 540) && p.Move(300, 300),
                    Player.Wait(1),
                    () => p.Pixel(310, 310) != red && p.Click(100, 540) && p.Move(300, 300),
                    Player.Wait(1),
                    () => p.Pixel(310, 310) == red && p.Press(Keys.Down),
                    () => p.In<EndScene>() && p.Press(Keys.Escape));
                Assert.Equal(0, p.Var(20));
                Assert.Equal(1, p.Var(21));
            }
        }

        [Fact]
        public void SearchMapRegionsButtonsAndKeysGoOnAtTheirTargets() {
            var alphas = new HashSet<int>();
            // Region 1 at (100, 100) leads to region1, which sets variable 5; region 2 at (300,
            // 300) needs variable 5; left has a target but right has none.
            var s = new Script(null, null, Script.Map("back", "left", null, Region(100, 100, "region1"), Region(300, 300, "region2", 5)))
                .Label("map").Op(Op.Map).U16(1)
                .Label("region1").Set(5, 1).Set(21, 1).Op(Op.Jump).Target("map")
                .Label("region2").Set(22, 1).Op(Op.Jump).Target("map")
                .Label("left").Set(23, 1).Op(Op.Jump).Target("map")
                .Label("back").Op(Op.End);
            using (var p = new Player(s.Save())) {
                // Hovering region 1 must make the red at (150, 120) take more than five values
                // over the frames. Before variable 5 is set, clicking region 2 and pressing Right
                // leave variable 22 at 0. Afterwards region 1, region 2, Left and a click at (400,
                // 16) each reach their labels, the last taking the back target to the end.
                p.Play(20, p.NewGame,
                    () => p.In<MainScene>() && p.State == "Search" && p.Move(150, 150),
                    () => { alphas.Add(p.Pixel(150, 120).R); return alphas.Count > 5; },
                    () => p.Click(350, 350) && p.Press(Keys.Right),
                    Player.Wait(2),
                    () => p.Var(22) == 0 && p.Click(150, 150),
                    () => p.Var(21) == 1 && p.State == "Search" && p.Click(350, 350),
                    () => p.Var(22) == 1 && p.State == "Search" && p.Press(Keys.Left),
                    () => p.Var(23) == 1 && p.State == "Search" && p.Click(400, 16),
                    () => p.In<EndScene>() && p.Press(Keys.Escape));
            }
        }

        [Fact]
        public void DialogsTakeTypedAnswersAndJumpOnlyWhenRight() {
            // Each dialog takes a length byte, a prompt, the expected answer and the label to jump
            // to when the typed answer matches; a wrong answer falls through.
            var s = new Script()
                .Op(Op.DlgA).B(3).S("Q1").S("ABC").Target("1").Set(20, 1).Op(Op.End)
                .Label("1").Op(Op.DlgN).B(2).S("Q2").S("42").Target("2").Set(21, 1)
                .Op(Op.DlgN).B(2).S("Q3").S("42").Target("2").Set(20, 2).Op(Op.End)
                .Label("2").Set(22, 1).Op(Op.End);
            using (var p = new Player(s.Save())) {
                // Variable 20 stays 0, so Q1 matched ABC: Back must delete the X, and neither the
                // digit 1 nor the fourth letter D may be entered. Q2 gets a wrong answer and falls
                // through to set variable 21. For Q3 to jump, the 9 after 42 must be dropped.
                p.Play(20, p.NewGame,
                    () => p.In<MainScene>() && p.State == "Dialog" && p.Press(Keys.A, Keys.X, Keys.Back, Keys.B, Keys.D1, Keys.C, Keys.D),
                    Player.Wait(1),
                    () => p.Lit(300, 280, 200, 60) > 0 && p.Press(Keys.Enter),
                    () => p.State == "Dialog" && p.Press(Keys.D4, Keys.A, Keys.NumPad3, Keys.Enter),
                    () => p.Var(21) == 1 && p.State == "Dialog" && p.Press(Keys.D4, Keys.D2, Keys.D9, Keys.Enter),
                    () => p.In<EndScene>() && p.Press(Keys.Escape));
                Assert.Equal(0, p.Var(20));
                Assert.Equal(1, p.Var(22));
            }
        }

        [Fact]
        public void AGameQuitAfterAMarkContinuesFromItWithL() {
            Color red = Color.FromArgb(255, 0, 0), green = Color.FromArgb(0, 255, 0), blue = Color.FromArgb(0, 0, 255);
            // The save file lives beside the executable; it is deleted first, so the test starts
            // without one, and again in the finally.
            string save = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "savedata.bin");
            File.Delete(save);
            // When Mark runs, variable 1 is 5 and variable 2 is 1, item 1 is kept, item 2 dropped
            // and a blue picture placed; after Mark, variable 1 becomes 6.
            string script = new Script(new[] { red, green }, new[] { blue })
                .Set(1, 5).Op(Op.Addl).U16(2).I32(1).Op(Op.Geti).U16(1).Op(Op.Geti).U16(2).Op(Op.Deli).U16(2)
                .Op(Op.Setp).U16(1).I32(10).I32(10).B(3).B((byte)ImageBoxEffect.None)
                .Op(Op.Mark).Set(1, 6).Op(Op.Addt).S("AFTER").Op(Op.End).Save();
            try {
                using (var p = new Player(script)) {
                    p.Play(20, p.NewGame, () => p.Var(1) == 6 && p.Press(Keys.Escape));
                }
                // Escape after the mark is expected to have left a save file.
                Assert.True(File.Exists(save));
                using (var p = new Player(script)) {
                    p.Play(20,
                        () => p.In<StartScene>() && p.Press(Keys.Space, Keys.L),
                        () => p.In<MainScene>() && p.Var(1) == 5 && p.Var(2) == 1,
                        () => p.Var(1) == 6 && p.Pixel(20, 20) == blue && p.Pixel(100, 540) == red && p.Pixel(180, 540) != green,
                        () => p.Lit(100, 440, 600, 60) > 0 && p.Press(Keys.Escape));
                    Assert.Equal(1, p.Var(2));
                }
            } finally {
                File.Delete(save);
            }
        }

        [Fact]
        public void LWithoutASavedGameKeepsTheTitle() {
            // With no save file, L must leave the title showing.
            File.Delete(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "savedata.bin"));
            using (var p = new Player()) {
                p.Play(20,
                    () => p.In<StartScene>() && p.Press(Keys.Space, Keys.L),
                    Player.Wait(2),
                    () => p.In<StartScene>() && p.State == "Title" && Near(p.Pixel(400, 230), TITLE) && p.Press(Keys.Escape));
            }
        }

        [Fact]
        public void CreditsScrollFasterWithSpaceFadeAndReturnToTheTitle() {
            string script = new Script().Set(1, 1).Op(Op.End).Save();
            using (var p = new Player(script)) {
                // Holding Space in the credits must bring them on screen in the centre column and
                // then return to the title, with every variable cleared by then.
                p.Play(40,
                    p.NewGame,
                    () => p.In<EndScene>() && p.KeyDown(Keys.Space),
                    () => p.Lit(300, 0, 200, 600) > 0,
                    () => p.In<StartScene>() && p.Press(Keys.Escape));
                Assert.Empty(p.variables);
            }
            using (var p = new Player(script)) {
                p.Play(20,
                    p.NewGame,
                    () => p.In<EndScene>() && p.Press(Keys.Escape));
                // Escape during the credits ends the run with EndScene still current.
                Assert.IsType<EndScene>(p.Scene);
            }
        }

        [Fact]
        public void EscapeInTheMainSceneQuits() {
            using (var p = new Player(new Script().Op(Op.Addt).S("A").Op(Op.End).Save())) {
                p.Play(20, p.NewGame, () => p.In<MainScene>() && p.Press(Keys.Escape));
                // Escape ends the game from the main scene without changing scene.
                Assert.IsType<MainScene>(p.Scene);
            }
        }
    }
}

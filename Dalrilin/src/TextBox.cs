using System;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using ALREVIK;
using Graphics = ALREVIK.Graphics;
using Font = System.Drawing.Font;

namespace Dalrilin {
    /// <summary>
    /// Reveals appended text one character at a time, like a typewriter. Update moves count_f
    /// forward by speed while the box is Busy. Render turns each revealed character into a cached
    /// CharTexture, lays it out inside text_area, and pulls count_f back when the area or the line
    /// limit is full. Add sets Busy, and finishing the reveal sets Wait. A click during Wait sets
    /// Stop.
    /// </summary>
    public class TextBox : Control, IDisposable {
        private bool enabled = false;
        Rectangle rectangle;
        Rectangle text_area;
        /// <summary>
        /// Characters added to count_f per Update call, so 0.5 reveals one new character every two
        /// updates; zero or negative shows all text at once.
        /// </summary>
        float speed = 0.5f;
        StringBuilder text = new StringBuilder();
        /// <summary>
        /// Fractional count of revealed characters; Render draws every index below it, so 2.5 draws
        /// characters 0, 1 and 2.
        /// </summary>
        float count_f = 0f;
        float char_spacing = 0f;
        float line_spacing = 3f;
        /// <summary>
        /// Negative means no line limit; Render only checks it when it is zero or more.
        /// </summary>
        int max_line_count = -1;
        int line_count = 1;
        /// <summary>
        /// Texture cache parallel to text: t[i] holds the texture for text[i]. It grows lazily in
        /// Render and is emptied by DisposeTextures, so glyphs are rebuilt with the current font,
        /// pen and brush.
        /// </summary>
        List<CharTexture> t = new List<CharTexture>();
        Font font;
        Pen pen;
        SolidBrush brush;

        /// <summary>
        /// Shared defaults for both public constructors: a black 3-pixel outline with round joins
        /// and a white fill.
        /// </summary>
        TextBox() {
            this.pen = new Pen(Color.Black, 3f);
            this.pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
            this.brush = new SolidBrush(Color.White);

            this.enabled = true;
            this.CanClick = true;
        }

        /// <summary>
        /// The text rectangle is where glyphs are placed; rectangle is the control's outer bounds.
        /// </summary>
        public TextBox(Rectangle rectangle, Rectangle text, Font font)
            : this() {
            this.rectangle = rectangle;
            this.text_area = text;
            this.font = font;
        }

        /// <summary>
        /// Uses the whole control rectangle as the text area.
        /// </summary>
        public TextBox(Rectangle rectangle, Font font)
            : this(rectangle, rectangle, font) {
        }

        /// <summary>
        /// count_f is not reset, so characters already shown stay visible and the reveal continues
        /// into the appended text.
        /// </summary>
        public void Add(string text) {
            this.text.Append(text);
            this.State = ControlState.Busy;
        }

        public void Clear() {
            // Setting Length to zero empties the builder; count_f and line_count go back to the
            // start so the next Add reveals from the top.
            this.text.Length = 0;
            this.count_f = 0f;
            this.line_count = 1;
            this.DisposeTextures();
            this.State = ControlState.Stop;
        }

        /// <summary>
        /// Each texture is disposed before the list is cleared, and the empty list makes Render
        /// recreate the textures on its next pass.
        /// </summary>
        void DisposeTextures() {
            foreach (CharTexture c in this.t) {
                c.Dispose();
            }

            this.t.Clear();
        }

        /// <summary>
        /// Drops every cached glyph texture; the next Render recreates them from the current text
        /// and style.
        /// </summary>
        public void Reload() {
            this.DisposeTextures();
        }

        /// <summary>
        /// Jumps the reveal to the end of the text; Render may still lower count_f if the text
        /// overflows the area or the line limit.
        /// </summary>
        public void Skip() {
            this.count_f = this.text.Length;
            this.State = ControlState.Wait;
        }

        /// <summary>
        /// A click during the reveal finishes it, a click while waiting moves to Stop, and a click
        /// in Stop does nothing here.
        /// </summary>
        public override void MouseClick(MouseEventArgs e) {
            base.MouseClick(e);
            switch (this.State) {
            case ControlState.Busy:
                this.Skip();
                break;
            case ControlState.Wait:
                this.State = ControlState.Stop;
                break;
            }
        }

        /// <summary>
        /// Only Busy advances the reveal; Wait and Stop leave count_f unchanged.
        /// </summary>
        public override void Update(Input i, long elapsed) {
            base.Update(i, elapsed);
            switch (this.State) {
            case ControlState.Busy:
                if (this.speed > 0f) {
                    this.count_f += this.speed;
                    // Clamps count_f to the text length so Render never indexes past the end. For
                    // example, with length 3, 2.5 + 0.5 gives 3 and the state becomes Wait.
                    if (this.count_f >= this.text.Length) {
                        this.count_f = this.text.Length;
                        this.State = ControlState.Wait;
                    }
                }
                else {
                    this.count_f = this.text.Length;
                    this.State = ControlState.Wait;
                }
                break;
            }
        }

        public override void Render(Graphics g, long elapsed) {
            base.Render(g, elapsed);
            switch (this.State) {
            case ControlState.Busy:
            case ControlState.Wait:
                // Creates textures up to the ceiling of count_f; a count_f of 2.5 with an empty
                // cache creates three.
                while (this.count_f > this.t.Count) {
                    this.t.Add(CharTexture.Create(g, this.text[this.t.Count], this.font, this.pen, this.brush));
                }

                PointF pos = new PointF(this.text_area.Left, this.text_area.Top);
                // Layout is redone from the first character on every frame, so the line count
                // starts again at one.
                this.line_count = 1;
                for (int i = 0; i < this.count_f; i++) {
                    // When the line limit is exceeded, the reveal is cut at this character and the
                    // state goes to Wait; the rest stays in the buffer.
                    if (this.max_line_count >= 0 && this.line_count > this.max_line_count) {
                        this.count_f = i;
                        this.State = ControlState.Wait;
                        return;
                    }

                    // A newline moves to the next line without drawing, though its texture was
                    // still created in t.
                    if (text[i] == '\n') {
                        this.line_count++;
                        pos.X = this.text_area.Left;
                        // The line step is the font height at 72 dpi plus line_spacing.
                        pos.Y += this.font.GetHeight(72f) + this.line_spacing;
                        continue;
                    }

                    CharTexture t = this.t[i];
                    // Wrapping is done per character, before any glyph whose advance would pass
                    // the right edge.
                    if (pos.X + t.Metrics.CellIncX > this.text_area.Right) {
                        this.line_count++;
                        pos.X = this.text_area.Left;
                        pos.Y += this.font.GetHeight(72f) + this.line_spacing;
                    }
                    // When this line would extend below the text area, the reveal stops before
                    // character i, so a Skip cannot show text that does not fit.
                    if (pos.Y + this.font.GetHeight(72f) > this.text_area.Bottom) {
                        this.count_f = i;
                        this.State = ControlState.Wait;
                        return;
                    }

                    g.DrawTexture(t, pos.X + t.Metrics.OffsetX, pos.Y + t.Metrics.OffsetY);
                    // The advance is truncated to whole pixels; a cell advance of 10.7 with zero
                    // spacing moves 10.
                    pos.X += (int)(t.Metrics.CellIncX + this.char_spacing);
                    // A space gets one extra font height of advance on top of its own cell
                    // advance.
                    if (text[i] == ' ') {
                        pos.X += this.font.GetHeight(72f);
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Each style setter disposes the cached textures so the next Render draws glyphs in the
        /// new style.
        /// </summary>
        void SetFont(Font font) {
            this.font = font;
            this.DisposeTextures();
        }

        void SetPenColor(int color) {
            this.pen.Color = Color.FromArgb(color);
            this.DisposeTextures();
        }

        void SetPenWidth(float width) {
            this.pen.Width = width;
            this.DisposeTextures();
        }

        void SetBrushColor(int color) {
            this.brush.Color = Color.FromArgb(color);
            this.DisposeTextures();
        }

        /// <summary>
        /// Builds one texture for the whole string, which is not added to t, so disposing this
        /// control does not release it.
        /// </summary>
        public CharTexture CreateTexture(Graphics g, string text) {
            return this.CreateTexture(g, text, this.text_area);
        }

        public CharTexture CreateTexture(Graphics g, string text, Rectangle rectangle) {
            return CharTexture.Create(g, text, this.font, this.pen, this.brush, rectangle);
        }

        /// <summary>
        /// Releases the cached textures, pen and brush; the font is not disposed here.
        /// </summary>
        public void Dispose() {
            this.DisposeTextures();
            this.pen.Dispose();
            this.brush.Dispose();
        }

        public override bool Enabled {
            get {
                return this.enabled;
            }
            set {
                this.enabled = value;
            }
        }

        public override Rectangle Rectangle {
            get {
                return this.rectangle;
            }
        }

        public int Left {
            get {
                return this.rectangle.Left;
            }
        }

        public int Top {
            get {
                return this.rectangle.Top;
            }
        }

        /// <summary>
        /// X, Y, Width and Height change only the outer rectangle; text_area keeps its position and
        /// size.
        /// </summary>
        public int X {
            get {
                return this.rectangle.X;
            }
            set {
                this.rectangle.X = value;
            }
        }

        public int Y {
            get {
                return this.rectangle.Y;
            }
            set {
                this.rectangle.Y = value;
            }
        }

        public int Width {
            get {
                return this.rectangle.Width;
            }
            set {
                this.rectangle.Width = value;
            }
        }

        public int Height {
            get {
                return this.rectangle.Height;
            }
            set {
                this.rectangle.Height = value;
            }
        }

        public Rectangle TextArea {
            get {
                return this.text_area;
            }
        }

        public float CharSpacing {
            get {
                return this.char_spacing;
            }
            set {
                this.char_spacing = value;
            }
        }

        public float LineSpacing {
            get {
                return this.line_spacing;
            }
            set {
                this.line_spacing = value;
            }
        }

        public int MaxLineCount {
            get {
                return this.max_line_count;
            }
            set {
                this.max_line_count = value;
            }
        }

        public Font Font {
            get {
                return this.font;
            }
            set {
                this.SetFont(value);
            }
        }

        /// <summary>
        /// The color is handled as an ARGB integer through Color.FromArgb and ToArgb.
        /// </summary>
        public int PenColor {
            get {
                return this.pen.Color.ToArgb();
            }
            set {
                this.SetPenColor(value);
            }
        }

        public int BrushColor {
            get {
                return this.brush.Color.ToArgb();
            }
            set {
                this.SetBrushColor(value);
            }
        }

        public float PenWidth {
            get {
                return this.pen.Width;
            }
            set {
                this.SetPenWidth(value);
            }
        }

        public float Speed {
            get {
                return this.speed;
            }
            set {
                this.speed = value;
            }
        }
    }

    /// <summary>
    /// Draws a backdrop and a centered caption. The backdrop is a one-pixel colored texture
    /// stretched over the rectangle. Show and Hide switch enabled and drop the caption texture, and
    /// Render rebuilds that texture lazily from caption.
    /// </summary>
    class DialogForm : Control, IDisposable {
        bool enabled = false;
        Rectangle rectangle;
        Rectangle screen;
        string caption;
        Font font;
        CharTexture t_caption;
        ManagedTexture t_back;
        Pen pen;
        SolidBrush brush;

        private DialogForm() {
        }

        public DialogForm(Rectangle rectangle, Rectangle screen, Font font, Graphics g) {
            this.CanClick = true;
            this.rectangle = rectangle;
            this.screen = screen;
            this.font = font;
            // A single pixel is enough because Render scales it to the full rectangle.
            this.t_back = CreateColorTexture(1, 1, unchecked((int)0xCC000000), g);
            this.brush = new SolidBrush(Color.Black);
            this.pen = new Pen(Color.White, 5f);
        }

        public void Dispose() {
            if (this.t_caption != null) {
                this.t_caption.Dispose();
            }
            if (this.t_back != null) {
                this.t_back.Dispose();
            }
            if (this.pen != null) {
                this.pen.Dispose();
            }
            if (this.brush != null) {
                this.brush.Dispose();
            }
        }

        public override void Render(Graphics g, long elapsed) {
            base.Render(g, elapsed);
            g.DrawTexture(this.t_back, this.rectangle, new Rectangle(0, 0, 1, 1), -1);
            // The caption texture is made on the first Render after Show, where a Graphics is
            // available; a null or empty caption draws only the backdrop.
            if (this.t_caption == null) {
                if (caption != null && caption.Length > 0) {
                    this.t_caption = CharTexture.Create(g, this.caption, this.font, this.pen, this.brush);
                }
                else {
                    return;
                }
            }
            // Centers the caption horizontally, 10 pixels below the top. With X 100, width 400 and
            // a caption width of 120, it is drawn at 100 + 140 = 240.
            g.DrawTexture(
                this.t_caption,
                rectangle.X + (rectangle.Width - this.t_caption.Width) / 2f,
                rectangle.Y + 10
            );
        }

        /// <summary>
        /// Disposes the previous caption texture so the new caption is rendered on the next frame.
        /// </summary>
        public void Show(string caption) {
            this.caption = caption;
            if (this.t_caption != null) {
                this.t_caption.Dispose();
            }
            this.t_caption = null;
            this.enabled = true;
        }

        public void Hide() {
            if (this.t_caption != null) {
                this.t_caption.Dispose();
            }
            this.t_caption = null;
            this.enabled = false;
        }

        public override bool Enabled {
            get {
                return this.enabled;
            }
            set {
                this.enabled = value;
            }
        }

        public override Rectangle Rectangle {
            get {
                return this.rectangle;
            }
        }

        /// <summary>
        /// Fills each pixel through the locked buffer, using stride as the row pitch, so pixel (x,
        /// y) is at x + y * stride; Unlock follows once all pixels are written.
        /// </summary>
        static ManagedTexture CreateColorTexture(int width, int height, int color, Graphics g) {
            ManagedTexture t = new ManagedTexture(g, width, height);
            int stride;
            int[] p = t.Lock(out stride);
            int x, y;
            for (y = 0; y < height; y++)
                for (x = 0; x < width; x++)
                    p[x + y * stride] = color;
            t.Unlock();
            return t;
        }
    }

    public enum ButtonState {
        Up,
        Down,
        Hover,
    }

    public delegate void ControlRenderEventHandler(Control sender, Graphics g, long elapsed);

    /// <summary>
    /// TextBox uses Busy while revealing, Wait once the text is shown or the page is full, and Stop
    /// after a click or Clear.
    /// </summary>
    public enum ControlState {
        Stop,
        Wait,
        Busy,
    }

    public delegate void ControlUpdateEventHandler(Control sender, Input i, long elapsed);

    /// <summary>
    /// TextBox places each glyph using OffsetX and OffsetY and advances and wraps using CellIncX;
    /// CellIncY is not read in this code.
    /// </summary>
    public struct GlyphMetrics {
        public float OffsetX;
        public float OffsetY;
        public float CellIncX;
        public float CellIncY;
    }

    public enum ImageBoxEffect : byte {
        None,
        Fade,
        WipeToLeft,
        WipeToRight,
    }

    /// <summary>
    /// Byte values follow declaration order, from Nop = 0 up to DlgN = 40, so inserting or
    /// reordering members changes the numbers of the members after them.
    /// </summary>
    enum Operation : byte {
        Nop,
        End,
        Mark,
        Jump,
        Call,
        Wait,
        Ifle,
        Ifln,
        Ifll,
        Iflg,
        Ifio,
        Ifiu,
        Addt,
        Addc,
        Addm,
        Clrt,
        Setn,
        Clrn,
        Setp,
        Clrp,
        PlyM,
        StpM,
        PlyS,
        StpS,
        Map,
        Geti,
        Deli,
        Movv,
        Addv,
        Subv,
        Mulv,
        Divv,
        Modv,
        Movl,
        Addl,
        Subl,
        Mull,
        Divl,
        Modl,
        DlgA,
        DlgN,
    }
}

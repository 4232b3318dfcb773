using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace ALREVIK {

    /// <summary>
    /// 描画に使用する <see cref="Font"/> を表す抽象クラスです。
    /// </summary>
    public abstract class Font : IDisposable {
        /// <summary>
        /// テキストを描画します。
        /// </summary>
        /// <param name="text">描画するテキストです。</param>
        /// <param name="rect">描画先の矩形です。</param>
        /// <param name="color">描画する色です。</param>
        protected internal abstract void DrawText(Device device, Sprite sprite, string text, System.Drawing.Rectangle rect, int color);

        /// <summary>
        /// テキストを描画します。
        /// </summary>
        /// <param name="text">描画するテキストです。</param>
        /// <param name="left">描画先の矩形の左上の X 座標です。</param>
        /// <param name="top">描画先の矩形の左上の Y 座標です。</param>
        /// <param name="color">描画する色です。</param>
        protected internal abstract void DrawText(Device device, Sprite sprite, string text, int left, int top, int color);

        /// <summary>
        /// フォントを開放します。
        /// </summary>
        public abstract void Dispose();
    }

    /// <summary>
    /// DirectX のビットマップ文字を使って <see cref="Font"/> を表すクラスです。
    /// </summary>
    public class D3DXFont : Font {
        /// <summary>
        /// 標準の太さを表します。
        /// </summary>
        public const int REGULAR_WEIGHT = 400;
        private Microsoft.DirectX.Direct3D.Font font;
        private FontDescription fd;

        private D3DXFont() {}

        /// <summary>
        /// <see cref="D3DXFont"/> の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="g"><see cref="Graphics"/> オブジェクトです。</param>
        /// <param name="family">フォントの名前です。</param>
        /// <param name="size">フォントの高さです。</param>
        /// <param name="weight">フォントの太さです。<see cref="REGULAR_WEIGHT"/> は標準の太さを表します。</param>
        /// <param name="italic">フォントがイタリック体かどうかを指定します。</param>
        public D3DXFont(Graphics g, string family, int size, int weight, bool italic) {
            fd.Width = 0;
            fd.Height = size;
            fd.Weight = (FontWeight)weight;
            fd.MipLevels = 0;
            fd.IsItalic = italic;
            // Shift-JIS character set and ClearType quality; a width of 0 lets the face pick its
            // own width for the given height.
            fd.CharSet = CharacterSet.ShiftJis;
            fd.OutputPrecision = Precision.TrueType;
            fd.Quality = FontQuality.ClearTypeNatural;
            fd.PitchAndFamily = PitchAndFamily.DefaultPitch | PitchAndFamily.FamilySwiss;
            fd.FaceName = family;
            font = new Microsoft.DirectX.Direct3D.Font(g.Device, fd);
            if (font == null) {
                throw new System.ApplicationException("フォントの作成に失敗しました。");
            }
        }

        /// <summary>
        /// <see cref="D3DXFont"/> の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="g"><see cref="Graphics"/> オブジェクトです。</param>
        /// <param name="family">フォントの名前です。</param>
        /// <param name="size">フォントの高さです。</param>
        /// <param name="weight">フォントの太さです。<see cref="REGULAR_WEIGHT"/> は標準の太さを表します。</param>
        public D3DXFont(Graphics g, string family, int size, int weight)
          : this(g, family, size, weight, false) {}

        /// <summary>
        /// <see cref="D3DXFont"/> の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="g"><see cref="Graphics"/> オブジェクトです。</param>
        /// <param name="family">フォントの名前です。</param>
        /// <param name="size">フォントの高さです。</param>
        public D3DXFont(Graphics g, string family, int size)
          : this(g, family, size, REGULAR_WEIGHT) {}

        /// <summary>
        /// テキストを描画します。
        /// </summary>
        /// <param name="text">描画するテキストです。</param>
        /// <param name="rect">描画先の矩形です。</param>
        /// <param name="color">描画する色です。</param>
        protected internal override void DrawText(Device device, Sprite sprite, string text, System.Drawing.Rectangle rect, int color) {
            // Texture.Draw leaves a scale and rotation on the shared sprite. It is reset here so
            // text is drawn untransformed.
            sprite.Transform = Matrix.Identity;
            // WordBreak wraps lines inside rect.
            font.DrawText(sprite, text, rect, DrawTextFormat.WordBreak, color);
        }

        /// <summary>
        /// テキストを描画します。
        /// </summary>
        /// <param name="text">描画するテキストです。</param>
        /// <param name="left">描画先の矩形の左上の X 座標です。</param>
        /// <param name="top">描画先の矩形の左上の Y 座標です。</param>
        /// <param name="color">描画する色です。</param>
        protected internal override void DrawText(Device device, Sprite sprite, string text, int left, int top, int color) {
            // Same reset as above; without it the text would inherit the last texture transform.
            sprite.Transform = Matrix.Identity;
            font.DrawText(sprite, text, left, top, color);
        }

        /// <summary>
        /// フォントを開放します。
        /// </summary>
        public override void Dispose() {
            // Must be called before the Graphics device it was made from is disposed.
            font.Dispose();
        }

    }
}

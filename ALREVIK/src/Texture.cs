/*
 * Wraps Direct3D textures behind an abstract base that draws through a shared Sprite.
 * ManagedTexture is the concrete kind here: a 32-bit ARGB texture in the managed pool. Each
 * ManagedTexture keeps two sizes. The requested size is what Rect, Width, Height and draw clipping
 * use. The size rounded up to powers of two is what is allocated and what Lock exposes.
 * Graphics.DrawTexture overloads all end in Draw, which clips the source and sets the sprite
 * transform before drawing.
 */
using System;
using System.IO;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace ALREVIK {

    /// <summary>
    /// グラフィックスデバイスに作成されたテクスチャを表す抽象クラスです。
    /// </summary>
    public abstract class Texture : IDisposable {
        /// <summary>
        /// テクスチャを開放します。
        /// </summary>
        /// <param name="disposing">開放する場合 true、それ以外の場合 false。</param>
        public abstract void Dispose(bool disposing);

        /// <summary>
        /// グラフィックスデバイスに作成された D3D テクスチャを取得します。
        /// </summary>
        protected abstract Microsoft.DirectX.Direct3D.Texture D3DTexture {
            get;
        }

        internal void Draw(Device device, Sprite sprite, Rectangle srcRect, float centerX, float centerY, float scalingX, float scalingY, float rotation, float x, float y, int color) {
            // Clipping to Rect keeps the power-of-two padding out of the draw. A source wholly
            // outside Rect becomes empty, and nothing is drawn.
            srcRect.Intersect(Rect);
            if (srcRect.IsEmpty) return;
            Vector2 v = new Vector2(centerX, centerY);
            // Scales and rotates about (centerX, centerY), measured from the source's top-left,
            // then translates so that point lands at (x, y). For example, centre (16,16) with
            // x=100, y=50 gives a translation of (84,34).
            sprite.Transform = Microsoft.DirectX.Matrix.Transformation2D(v, 0, new Vector2(scalingX, scalingY), v, rotation, new Vector2(x - centerX, y - centerY));
            Vector3 empty = Vector3.Empty;
            try {
                sprite.Draw(D3DTexture, srcRect, empty, empty, color);
            } catch (Exception) {
                // Every failure of the sprite draw surfaces as this one exception type.
                throw new System.ApplicationException("描画に失敗しました。");
            }
        }

        /// <summary>
        /// テクスチャを開放します。
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// テクスチャの横幅を取得します。
        /// </summary>
        public int Width {
            get {
                // Width and Height report the requested size from Rect, not the padded size that
                // was allocated.
                return Rect.Width;
            }
        }

        /// <summary>
        /// テクスチャの縦幅を取得します。
        /// </summary>
        public int Height {
            get {
                return Rect.Height;
            }
        }

        /// <summary>
        /// テクスチャの大きさを表す矩形情報を取得します。
        /// </summary>
        public abstract Rectangle Rect {
            get;
        }
    }
  
    /// <summary>
    /// 自動的に管理されるテクスチャを表すクラスです。
    /// </summary>
    public class ManagedTexture : Texture {
        private Microsoft.DirectX.Direct3D.Texture texture;
        /// <summary>
        /// Size the caller asked for; returned by Rect and used to clip draws.
        /// </summary>
        private Rectangle rect;
        /// <summary>
        /// Requested size rounded up to powers of two; this is the size actually allocated and the
        /// row layout Lock returns.
        /// </summary>
        private Rectangle array_rect;

        private ManagedTexture() {}

        /// <summary>
        /// ManagedTexture の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="g"><see cref="Graphics"/> オブジェクトです。</param>
        /// <param name="stream">イメージを含んだ <see cref="Stream"/> オブジェクトです。</param>
        /// <param name="width">幅です。</param>
        /// <param name="height">高さです。</param>
        public ManagedTexture(Graphics g, Stream stream, int width, int height) {
            FromStream(g, stream, width, height);
        }

        /// <summary>
        /// ManagedTexture の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="g"><see cref="Graphics"/> オブジェクトです。</param>
        /// <param name="path">イメージへのパスです。</param>
        public ManagedTexture(Graphics g, string path) {
            int width, height;
            // The file is read twice: once through a Bitmap only to learn its pixel size, then
            // again from the start for the Direct3D load.
            using (FileStream size_stream = File.OpenRead(path)) {
                using (Bitmap bmp = new Bitmap(size_stream)) {
                    width = bmp.Width;
                    height = bmp.Height;
                }
            }
            using (FileStream stream = File.OpenRead(path)) {
                FromStream(g, stream, width, height);
            }
        }

        /// <summary>
        /// ManagedTexture の新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="g"><see cref="Graphics"/> オブジェクトです。</param>
        /// <param name="width">テクスチャの幅です。</param>
        /// <param name="height">テクスチャの高さです。</param>
        public ManagedTexture(Graphics g, int width, int height) {
            try {
                rect = new Rectangle(0, 0, width, height);
                // A 100 x 60 request becomes a 128 x 64 texture, while rect stays 100 x 60.
                width = Round2(width);
                height = Round2(height);
                array_rect = new Rectangle(0, 0, width, height);
                texture = new Microsoft.DirectX.Direct3D.Texture(g.Device, width, height, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);
            } catch (Exception) {
                throw new System.ApplicationException("テクスチャの作成に失敗しました。");
            }
        }

        private void FromStream(Graphics g, Stream stream, int width, int height) {
            try {
                rect = new Rectangle(0, 0, width, height);
                width = Round2(width);
                height = Round2(height);
                array_rect = new Rectangle(0, 0, width, height);
                texture = TextureLoader.FromStream(g.Device, stream, width, height, 1, Usage.None, Format.A8R8G8B8, Pool.Managed, Filter.None, Filter.None, 0);
                if (texture == null) {
                    throw new System.ApplicationException("テクスチャの作成に失敗しました。");
                }
            } catch (Exception e) {
                // Both the null result above and any loader failure end here, with the inner
                // exception's text appended to the message.
                throw new System.ApplicationException("テクスチャの作成に失敗しました。" + e);
            }
        }

        /// <summary>
        /// テクスチャをロックし、ARGB 値の配列を取得します。
        /// </summary>
        /// <param name="inc">1 ピクセル行の長さです。</param>
        /// <returns>(inc * array_rect.Height) 要素の int 配列です。</returns>
        public int[] Lock(out int inc) {
            // Pixel (x, y) is at index y * inc + x, with inc the padded width, and each int is one
            // A8R8G8B8 pixel. Each Lock must be paired with Unlock.
            inc = array_rect.Width;
            return (int[])texture.LockRectangle(typeof(int), 0, LockFlags.None, array_rect.Width * array_rect.Height);
        }

        /// <summary>
        /// テクスチャのロックを解除します。
        /// </summary>
        public void Unlock() {
            texture.UnlockRectangle(0);
        }

        /// <summary>
        /// テクスチャを開放します。
        /// </summary>
        /// <param name="disposing">開放する場合 true、それ以外の場合 false。</param>
        public override void Dispose(bool disposing) {
            // Releases the Direct3D texture only when disposing is true; a false call does
            // nothing.
            if (disposing) {
                texture.Dispose();
            }
        }

        /// <summary>
        /// Rounds up to the next power of two and leaves exact powers unchanged. For 100: decrement
        /// to 99, smear to 127, return 128. For 128: decrement to 127, which stays 127, return 128.
        /// Zero wraps to all ones on the decrement and returns 0.
        /// </summary>
        private static int Round2(int value) {
            // The sign bit is masked off so the shifts work on a non-negative value.
            uint n = (uint)(value & 0x7FFFFFFF);
            // 最上位のビット以外を 1 にする。
            n--;
            // 下位の 1 を徐々に上にずらして重ねる。
            n |= n >> 1;
            n |= n >> 2;
            n |= n >> 4;
            n |= n >> 8;
            n |= n >> 16;
            // あふれたので +1。
            return (int)(n + 1);
        }

        /// <summary>
        /// グラフィックスデバイスに作成された <see cref="Microsoft.DirectX.Direct3D.Texture"/> を取得します。
        /// </summary>
        protected override Microsoft.DirectX.Direct3D.Texture D3DTexture {
            get {
                return texture;
            }
        }

        /// <summary>
        /// テクスチャの大きさを表す矩形情報を取得します。
        /// </summary>
        public override Rectangle Rect {
            get {
                return rect;
            }
        }
    }

}

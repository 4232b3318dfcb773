using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;

namespace ALREVIK {
    public delegate void GraphicsEvent();

    /// <summary>
    /// Lets a texture be bound as a drawing target together with its own depth buffer.
    /// </summary>
    public interface IRenderTarget {
        Surface GetSurface();
        Surface GetDepthStencil();
    }

    /// <summary>
    /// グラフィックスデバイスを制御するクラスです。
    /// </summary>
    public sealed class Graphics : IDisposable {
        /// <summary>
        /// Owns the device, the sprite and the two saved back-buffer surfaces. Dispose releases
        /// them all; Release and Restore cycle only the two surfaces around a device reset.
        /// </summary>
        private Device device;
        private Sprite sprite;
        private Surface backbuffer_surface;
        private Surface backbuffer_depthstencil;
        
        private Form form;
        private PresentParameters pp;
        private DisplayMode dm;

        /// <summary>
        /// Window location saved on entering full screen, so it can be put back when returning to a
        /// window.
        /// </summary>
        private Point form_position;

        /// <summary>
        /// When true, the window size is taken as given and the Windowed setter does nothing, so no
        /// display mode is ever looked up.
        /// </summary>
        private bool window_only;
        private bool rendering;

        private Rectangle[] regions;
        private bool reversed_regions;

        /// <summary>
        /// グラフィックスデバイスを開放した際に発生するイベントです。
        /// </summary>
        public event GraphicsEvent OnDeviceLost;
        /// <summary>
        /// グラフィックスデバイスをリセットした際に発生するイベントです。
        /// </summary>
        public event GraphicsEvent OnReset;

        private Graphics() {
        }

        /// <summary>
        /// Always starts windowed. In the other mode, dm is chosen here only so that a later switch
        /// to full screen has a mode to use.
        /// </summary>
        internal Graphics(Form form, int width, int height, bool window) {
            this.form = form;
            window_only = window;

            pp = new PresentParameters();
            pp.BackBufferCount = 1;
            pp.MultiSample = MultiSampleType.None;
            pp.MultiSampleQuality = 0;
            pp.SwapEffect = SwapEffect.Discard;
            pp.DeviceWindow = null;
            pp.Windowed = true;
            pp.EnableAutoDepthStencil = true;
            pp.AutoDepthStencilFormat = DepthFormat.D24S8;
            pp.PresentFlag = PresentFlag.None;
            pp.PresentationInterval = PresentInterval.Immediate;

            // Windowed only: an unknown back-buffer format and a refresh rate of 0 let the device
            // follow the desktop format.
            if (window_only) {
                dm.Width = width;
                dm.Height = height;
                dm.RefreshRate = 0;
                dm.Format = Format.Unknown;
                pp.BackBufferWidth = dm.Width;
                pp.BackBufferHeight = dm.Height;
                pp.FullScreenRefreshRateInHz = 0;
                pp.BackBufferFormat = Format.Unknown;
            } else {
                // Picks the smallest 16-bit mode that is at least width by height. If none fits,
                // the result is int.MaxValue by int.MaxValue.
                dm = GetDisplayMode(16, width, height);
                pp.BackBufferWidth = dm.Width;
                pp.BackBufferHeight = dm.Height;
                // pp.Windowed is always true here, so these give 0 and Unknown for now; the
                // full-screen values are set in the Windowed setter.
                pp.FullScreenRefreshRateInHz = (pp.Windowed) ? 0 : dm.RefreshRate;
                pp.BackBufferFormat = (pp.Windowed) ? Format.Unknown : dm.Format;
            }

            // A fixed border and no maximize box keep the client area the same size as the back
            // buffer.
            form.ClientSize = new Size(dm.Width, dm.Height);
            form.MaximizeBox = false;
            form.FormBorderStyle = FormBorderStyle.FixedSingle;
            form.BackColor = Color.Black;

            // Tries hardware vertex processing first, then software vertex processing, then a
            // software device. Any other DirectX failure becomes one ApplicationException.
            try {
                try {
                    device = new Device(0, DeviceType.Hardware, form.Handle, CreateFlags.HardwareVertexProcessing, pp);
                    form.Text += ", Processing Mode: HW + HW";
                } catch (NotAvailableException) {
                    try {
                        device = new Device(0, DeviceType.Hardware, form.Handle, CreateFlags.SoftwareVertexProcessing, pp);
                        form.Text += ", Processing Mode: HW + SW";
                    } catch (NotAvailableException) {
                        device = new Device(0, DeviceType.Software, form.Handle, CreateFlags.SoftwareVertexProcessing, pp);
                        form.Text += ", Processing Mode: SW + SW";
                    }
                }
                // Depth testing is on but depth writes are off. The depth buffer holds only the
                // region mask written in Begin, and sprites never change it.
                device.SetRenderState(RenderStates.ZEnable, true);
                device.SetRenderState(RenderStates.ZBufferWriteEnable, false);
                // EQUAL passes only where the mask is 0, inside the Regions; this matches
                // reversed_regions starting false.
                device.SetRenderState(RenderStates.ZBufferFunction, 3);

                sprite = new Sprite(device);
            } catch (Microsoft.DirectX.DirectXException) {
                throw new System.ApplicationException("グラフィックスデバイスの初期化に失敗しました。");
            }

            // Cleared before FormClosing is hooked and before Restore, so that Dispose and Acquire
            // treat the object as live from here on.
            disposed = false;
            form.FormClosing += delegate(object sender, FormClosingEventArgs e) { this.Dispose(); };
            // Fetches the back-buffer surfaces. No handler can be subscribed yet, so OnReset does
            // not reach any caller at this point.
            Restore();
            form.Show();
        }

        /// <summary>
        /// Starts true so that Dispose does nothing if the constructor throws before the device
        /// exists.
        /// </summary>
        private bool disposed = true;

        /// <summary>
        /// グラフィックスデバイスを開放します。
        /// </summary>
        public void Dispose() {
            if (!disposed) {
                // The surfaces and the sprite are released before the device that created them.
                backbuffer_surface.Dispose();
                backbuffer_depthstencil.Dispose();
                sprite.Dispose();
                device.Dispose();
                disposed = true;
            }
        }

        /// <summary>
        /// Must follow every device creation or reset; SetRenderTarget(null) relies on these two
        /// surfaces.
        /// </summary>
        private void Restore() {
            backbuffer_surface = device.GetBackBuffer(0, 0, BackBufferType.Mono);
            backbuffer_depthstencil = device.DepthStencilSurface;
            if (OnReset != null) OnReset();
        }

        /// <summary>
        /// The saved surfaces must be released before Device.Reset, and OnDeviceLost lets callers
        /// free their own device resources first.
        /// </summary>
        private void Release() {
            backbuffer_surface.Dispose();
            backbuffer_depthstencil.Dispose();
            if (OnDeviceLost != null) OnDeviceLost();
        }

        /// <summary>
        /// Returns whether the device can be drawn to now. One result code makes it reset the
        /// device here; the other is left for a later call to retry.
        /// </summary>
        internal bool Acquire() {
            if (disposed) return false;
            int result;
            bool acquired = device.CheckCooperativeLevel(out result);
            switch (result) {
                case unchecked((int)0x88760869) :
                    Reset();
                    break;
                case unchecked((int)0x88760868) :
                    break;
            }
            return acquired;
        }

        /// <summary>
        /// レンダリングを開始します。
        /// </summary>
        public void Begin() {
            // Nested calls are ignored until End is called.
            if (rendering) return;
            if (regions_updated) {
                // With no regions the whole depth buffer is cleared to 0. Otherwise it is first
                // cleared to 1 and then only the regions are set to 0, so the depth test passes or
                // fails by region.
                if (regions == null || regions.Length == 0) {
                    device.Clear(ClearFlags.ZBuffer, 0, 0, 0);
                } else {
                    device.Clear(ClearFlags.ZBuffer, 0, 1, 0);
                    device.Clear(ClearFlags.ZBuffer, 0, 0, 0, regions);
                }
            }
            // The scene is opened before the sprite batch, and End closes them in the reverse
            // order.
            device.BeginScene();
            sprite.Begin(SpriteFlags.AlphaBlend);
            rendering = true;
        }

        /// <summary>
        /// レンダリングを終了します。
        /// </summary>
        public void End() {
            if (!rendering) return;
            sprite.End();
            device.EndScene();
            rendering = false;
        }

        /// <summary>
        /// バックバッファの内容を画面に表示します。
        /// </summary>
        public void Present() {
            // A lost device is ignored here; recovery happens in the next call to Acquire.
            try {
                device.Present();
            } catch (DeviceLostException) {
            } catch (GraphicsException) {
            }
        }

        /// <summary>
        /// バックバッファを指定した色で塗りつぶします。
        /// </summary>
        /// <param name="color">色です。</param>
        public void Clear(int color) {
            device.Clear(ClearFlags.Target, color, 1, 0);
        }

        /// <summary>
        /// バックバッファの指定した矩形を指定した色で塗りつぶします。
        /// </summary>
        /// <param name="color">色です。</param>
        public void Clear(int color, Rectangle[] rect) {
            device.Clear(ClearFlags.Target, color, 1, 0, rect);
        }

        /// <summary>
        /// Release, then reset with the current pp, then Restore; the surfaces are invalid between
        /// these steps. A reset returns the render states to their defaults, so the depth states
        /// that the region mask needs are set again.
        /// </summary>
        private void Reset() {
            Release();
            device.Reset(new PresentParameters[]{pp});
            device.SetRenderState(RenderStates.ZEnable, true);
            device.SetRenderState(RenderStates.ZBufferWriteEnable, false);
            device.SetRenderState(RenderStates.ZBufferFunction, reversed_regions ? 6 : 3);
            Restore();
        }

        /// <summary>
        /// 描画先の <see cref="IRenderTarget"/> を設定します。
        /// </summary>
        /// <param name="target">描画先です。</param>
        public void SetRenderTarget(IRenderTarget target) {
            if (target == null) {
                device.SetRenderTarget(0, backbuffer_surface);
                device.DepthStencilSurface = backbuffer_depthstencil;
            } else {
                // The target must provide both a colour surface and a depth surface, because the
                // region mask relies on the depth buffer.
                device.SetRenderTarget(0, target.GetSurface());
                device.DepthStencilSurface = target.GetDepthStencil();
            }
        }

        /// <summary>
        /// テクスチャを描画します。
        /// </summary>
        /// <param name="texture"><see cref="Texture"/> の派生クラスです。</param>
        /// <param name="srcRect">テクスチャの描画矩形を指定します。</param>
        /// <param name="centerX">中心の X 座標を指定します。</param>
        /// <param name="centerY">中心の Y 座標を指定します。</param>
        /// <param name="scalingX">X 方向の拡大率を指定します。</param>
        /// <param name="scalingY">Y 方向の拡大率を指定します。</param>
        /// <param name="rotation">Z 軸周りの回転を指定します。</param>
        /// <param name="x">描画先の X 座標を指定します。</param>
        /// <param name="y">描画先の Y 座標を指定します。</param>
        /// <param name="color">描画する色です。</param>
        public void DrawTexture(Texture texture, Rectangle srcRect, float centerX, float centerY, float scalingX, float scalingY, float rotation, float x, float y, int color) {
            texture.Draw(device, sprite, srcRect, centerX, centerY, scalingX, scalingY, rotation, x, y, color);
        }

        /// <summary>
        /// テクスチャを描画します。XY 方向に等しく拡大できます。
        /// </summary>
        /// <param name="texture"><see cref="Texture"/> の派生クラスです。</param>
        /// <param name="srcRect">テクスチャの描画矩形を指定します。</param>
        /// <param name="centerX">中心の X 座標を指定します。</param>
        /// <param name="centerY">中心の Y 座標を指定します。</param>
        /// <param name="scaling">XY 方向の拡大率を指定します。</param>
        /// <param name="rotation">Z 軸周りの回転を指定します。</param>
        /// <param name="x">描画先の X 座標を指定します。</param>
        /// <param name="y">描画先の Y 座標を指定します。</param>
        /// <param name="color">描画する色です。</param>
        public void DrawTexture(Texture texture, Rectangle srcRect, float centerX, float centerY, float scaling, float rotation, float x, float y, int color) {
            DrawTexture(texture, srcRect, centerX, centerY, scaling, scaling, rotation, x, y, color);
        }

        /// <summary>
        /// テクスチャを描画します。
        /// </summary>
        /// <param name="texture"><see cref="Texture"/> の派生クラスです。</param>
        /// <param name="distRect">描画先の矩形を指定します。</param>
        /// <param name="srcRect">テクスチャの描画矩形を指定します。</param>
        /// <param name="color">描画する色です。</param>
        public void DrawTexture(Texture texture, RectangleF distRect, Rectangle srcRect, int color) {
            // Zero source size would divide by zero; an empty destination draws nothing.
            if (srcRect.Width == 0 || srcRect.Height == 0 || distRect.IsEmpty) return;
            // Scale is destination size over source size, e.g. 64 / 32 gives 2.0. The division is
            // in float because RectangleF sizes are float.
            DrawTexture(texture, srcRect, 0, 0, distRect.Width / srcRect.Width, distRect.Height / srcRect.Height, 0, distRect.Left, distRect.Top, color);
        }

        /// <summary>
        /// テクスチャを描画します。<see cref="Texture.Rect"/> を描画矩形として使用します。
        /// </summary>
        /// <param name="texture"><see cref="Texture"/> の派生クラスです。</param>
        /// <param name="centerX">中心の X 座標を指定します。</param>
        /// <param name="centerY">中心の Y 座標を指定します。</param>
        /// <param name="scalingX">X 方向の拡大率を指定します。</param>
        /// <param name="scalingY">Y 方向の拡大率を指定します。</param>
        /// <param name="rotation">Z 軸周りの回転を指定します。</param>
        /// <param name="x">描画先の X 座標を指定します。</param>
        /// <param name="y">描画先の Y 座標を指定します。</param>
        /// <param name="color">描画する色です。</param>
        public void DrawTexture(Texture texture, float centerX, float centerY, float scalingX, float scalingY, float rotation, float x, float y, int color) {
            DrawTexture(texture, texture.Rect, centerX, centerY, scalingX, scalingY, rotation, x, y, color);
        }

        /// <summary>
        /// テクスチャを描画します。<see cref="Texture.Rect"/> を描画矩形として使用します。X Y 方向に等しく拡大できます。
        /// </summary>
        /// <param name="texture"><see cref="Texture"/> の派生クラスです。</param>
        /// <param name="centerX">中心の X 座標を指定します。</param>
        /// <param name="centerY">中心の Y 座標を指定します。</param>
        /// <param name="scaling">XY 方向の拡大率を指定します。</param>
        /// <param name="rotation">Z 軸周りの回転を指定します。</param>
        /// <param name="x">描画先の X 座標を指定します。</param>
        /// <param name="y">描画先の Y 座標を指定します。</param>
        /// <param name="color">描画する色です。</param>
        public void DrawTexture(Texture texture, float centerX, float centerY, float scaling, float rotation, float x, float y, int color) {
            DrawTexture(texture, texture.Rect, centerX, centerY, scaling, scaling, rotation, x, y, color);
        }

        /// <summary>
        /// テクスチャを描画します。描画矩形には <see cref="Texture.Rect"/> を使用し、拡大縮小、回転はしません。
        /// </summary>
        /// <param name="texture"><see cref="Texture"/> の派生クラスです。</param>
        /// <param name="x">描画先の X 座標を指定します。</param>
        /// <param name="y">描画先の Y 座標を指定します。</param>
        /// <param name="color">描画する色です。</param>
        public void DrawTexture(Texture texture, float x, float y, int color) {
            DrawTexture(texture, texture.Rect, 0, 0, 1, 1, 0, x, y, color);
        }

        /// <summary>
        /// テクスチャを描画します。描画矩形には <see cref="Texture.Rect"/> を使用し、拡大縮小、回転はしません。
        /// </summary>
        /// <param name="texture"><see cref="Texture"/> の派生クラスです。</param>
        /// <param name="x">描画先の X 座標を指定します。</param>
        /// <param name="y">描画先の Y 座標を指定します。</param>
        public void DrawTexture(Texture texture, float x, float y) {
            // All bits set: opaque white, which leaves the texture colours unchanged.
            DrawTexture(texture, texture.Rect, 0, 0, 1, 1, 0, x, y, unchecked((int)0xFFFFFFFF));
        }

        /// <summary>
        /// テキストを描画します。
        /// </summary>
        /// <param name="text">描画する文字列です。</param>
        /// <param name="font">描画に使用する <see cref="Font"/> の派生クラスです。</param>
        /// <param name="rect">矩形を指定します。</param>
        /// <param name="color">描画する色です。</param>
        public void DrawText(string text, Font font, Rectangle rect, int color) {
            font.DrawText(device, sprite, text, rect, color);
        }

        /// <summary>
        /// テキストを描画します。
        /// </summary>
        /// <param name="text">描画する文字列です。</param>
        /// <param name="font">描画に使用する <see cref="Font"/> の派生クラスです。</param>
        /// <param name="left">描画先の X 座標を指定します。</param>
        /// <param name="top">描画先の Y 座標を指定します。</param>
        /// <param name="color">描画する色です。</param>
        public void DrawText(string text, Font font, int left, int top, int color) {
            font.DrawText(device, sprite, text, left, top, color);
        }

        /// <summary>
        /// Chooses by the smallest height first, then the smallest width. Modes with formats that
        /// GetBitPerPixel does not list count as 0 bits and never match.
        /// </summary>
        private static DisplayMode GetDisplayMode(int bpp, int width, int height) {
            DisplayMode min = new DisplayMode();
            min.Width = int.MaxValue;
            min.Height = int.MaxValue;
            foreach (DisplayMode i in Manager.Adapters.Default.SupportedDisplayModes) {
                if (GetBitPerPixel(i.Format) == bpp && i.Width >= width && i.Height >= height) {
                    if (i.Height < min.Height || (i.Height == min.Height && i.Width < min.Width)) {
                        min = i;
                    }
                }
            }
            
            return min;
        }

        private static int GetBitPerPixel(Format format) {
            switch(format) {
                case Format.R5G6B5:
                case Format.X1R5G5B5:
                case Format.A1R5G5B5:
                case Format.A4R4G4B4:
                case Format.X4R4G4B4:
                    return 16;
                case Format.R8G8B8:
                    return 24;
                case Format.A8R8G8B8:
                case Format.X8R8G8B8:
                case Format.A2B10G10R10:
                case Format.A8B8G8R8:
                case Format.X8B8G8R8:
                case Format.A2R10G10B10:
                    return 32;
                default:
                    return 0;
            }
        }

        internal Device Device {
            get {
                return device;
            }
        }

        internal Sprite Sprite {
            get {
                return sprite;
            }
        }

        /// <summary>
        /// ウィンドウモードかどうかを取得/設定します。
        /// </summary>
        public bool Windowed {
            get {
                return pp.Windowed;
            }
            // Ignored in window-only mode. Changing this resets the device with the new
            // presentation parameters.
            set {
                if (window_only) return;
                if (value != pp.Windowed) {
                    pp.Windowed = value;
                    if (value) {
                        // Back to desktop format; the border, location and client size are
                        // restored only after the reset succeeds.
                        pp.BackBufferFormat = Format.Unknown;
                        pp.FullScreenRefreshRateInHz = 0;
                        Reset();
                        form.FormBorderStyle = FormBorderStyle.FixedSingle;
                        form.Location = form_position;
                        form.ClientSize = new Size(ClientRect.Width, ClientRect.Height);

                    } else {
                        pp.BackBufferFormat = dm.Format;
                        pp.FullScreenRefreshRateInHz = dm.RefreshRate;
                        // Saved before the reset, because a full-screen device can move the
                        // window.
                        form_position = form.Location;
                        Reset();
                    }
                }
            }
        }

        /// <summary>
        /// クライアント矩形を取得します。
        /// </summary>
        public Rectangle ClientRect {
            get {
                // Always the chosen mode size, which is also the back-buffer size.
                return new Rectangle(0, 0, dm.Width, dm.Height);
            }
        }

        private bool regions_updated = true;

        /// <summary>
        /// 画面の描画先矩形を取得/設定します。
        /// </summary>
        public Rectangle[] Regions {
            get {
                return regions;
            }

            // Flags the depth mask to be rebuilt at the next Begin. A null or empty array means
            // the whole screen.
            set {
                regions_updated = true;
                regions = value;
            }
        }

        /// <summary>
        /// <see cref="Regions"/> の否定の領域を描画するかどうかを取得/設定します。
        /// </summary>
        public bool ReversedRegions {
            get {
                return reversed_regions;
            }

            set {
                if (value != reversed_regions) {
                    // Switches the depth comparison so that drawing passes outside the Regions
                    // instead of inside. It is only sent when the value changes, so device state
                    // and field stay in step.
                    device.SetRenderState(RenderStates.ZBufferFunction, value ? 6 : 3);
                    reversed_regions = value;
                }
            }
        }

    }


}

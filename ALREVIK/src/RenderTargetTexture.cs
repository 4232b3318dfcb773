/*
 * Creates a render target for drawing: a single-level A8R8G8B8 texture in the default pool, its
 * level-0 surface, and a D24S8 depth-stencil surface of the same size, all made on the device of
 * the given Graphics object. Callers draw into the surfaces returned by GetSurface and
 * GetDepthStencil. The same object also acts as a Texture through D3DTexture and Rect, so the
 * result can then be drawn elsewhere. Dispose(true) releases all three Direct3D objects.
 */
using System;
using System.Drawing;

using Direct3D = Microsoft.DirectX.Direct3D;

namespace ALREVIK
{
    public class RenderTargetTexture : Texture, IRenderTarget
    {
        private Direct3D.Texture texture;
        private Direct3D.Surface surface;
        private Direct3D.Surface depthstencil;
        private Rectangle rect;

        /// <summary>
        /// Being private, this leaves the sized constructor as the only way to build an instance
        /// from outside.
        /// </summary>
        private RenderTargetTexture() { }

        public RenderTargetTexture(Graphics g, int width, int height)
        {
            try
            {
                this.texture = new Direct3D.Texture(g.Device, width, height, 1,
                    Direct3D.Usage.RenderTarget, Direct3D.Format.A8R8G8B8, Direct3D.Pool.Default);
                // The texture was created with one level, so level 0 is its only surface, and
                // rendering goes into it.
                this.surface = this.D3DTexture.GetSurfaceLevel(0);
                this.depthstencil = g.Device.CreateDepthStencilSurface(
                    width, height, Direct3D.DepthFormat.D24S8, Direct3D.MultiSampleType.None, 0, true);

                // Rect covers the whole texture from the origin; for example, 256 by 128 gives (0,
                // 0, 256, 128).
                this.rect = new System.Drawing.Rectangle(0, 0, width, height);
            }
            catch (Exception)
            {
                // Any failure from either creation step is reported as this one exception,
                // dropping the inner exception; what was already created is released first.
                if (this.surface != null) this.surface.Dispose();
                if (this.texture != null) this.texture.Dispose();
                throw new ApplicationException("テクスチャの作成に失敗しました。");
            }
        }

        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.texture.Dispose();
                this.surface.Dispose();
                this.depthstencil.Dispose();
            }
        }

        public Direct3D.Surface GetSurface()
        {
            return this.surface;
        }

        public Direct3D.Surface GetDepthStencil()
        {
            return this.depthstencil;
        }

        protected override Direct3D.Texture D3DTexture
        {
            get { return this.texture; }
        }

        public override Rectangle Rect
        {
            get { return this.rect; }
        }
    }
}

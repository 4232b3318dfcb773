using D3D = Microsoft.DirectX.Direct3D;
using DI = Microsoft.DirectX.DirectInput;

namespace ALREVIK
{
    public delegate void GraphicsEvent();

    /// <summary>
    /// Lets a texture be bound as a drawing target together with its own depth buffer.
    /// </summary>
    public interface IRenderTarget
    {
        Microsoft.DirectX.Direct3D.Surface GetSurface();
        Microsoft.DirectX.Direct3D.Surface GetDepthStencil();
    }
}

/*
 * Disposable grid renderer whose only operation is Render.
 */
using System;

namespace Fennelia.Cartography
{
    public interface ICartographyGridRenderer : IDisposable
    {
        public void Render();
    }
}

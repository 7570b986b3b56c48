/*
 * D3DImage subclass that exposes the base class's non-public CopyBackBuffer as a public method.
 */
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SymeBex.FenreRia.ViewModels
{
    public class SoldeNiaImage : D3DImage
    {
        #region Methods

        public new BitmapSource CopyBackBuffer()
        {
            return base.CopyBackBuffer();
        }

        #endregion Methods
    }
}

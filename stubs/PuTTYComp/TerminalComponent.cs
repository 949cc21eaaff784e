// Replacement for the missing native engine's terminal component, written from its caller, Terminal.
using System;

namespace Obralio.PuTTYComp
{
    public delegate void SizesChangedHandler(int fontSize, int columns, int rows);

    /// <summary>
    /// The terminal a page shows: its size follows the surface and the font size, and it takes the
    /// page's keys and touches.
    /// </summary>
    public sealed class TerminalComponent
    {
        public event SizesChangedHandler SizesChanged;

        public int FontSize
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public Windows.Foundation.Size RenderResolution
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public void Invalidate()
        {
            throw new NotImplementedException();
        }

        public Windows.Phone.Graphics.Interop.IDrawingSurfaceContentProvider CreateContentProvider()
        {
            throw new NotImplementedException();
        }

        public void send_chars(byte[] bytes, int length, bool interactive)
        {
            throw new NotImplementedException();
        }

        public void send_function(string name, int modifiers)
        {
            throw new NotImplementedException();
        }

        public void MouseReport(MouseState state, double x, double y, bool block)
        {
            throw new NotImplementedException();
        }
    }
}

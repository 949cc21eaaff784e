namespace Obralio.PuTTY {
    using System.Windows;
    using global::Microsoft.Phone.Controls;
    using Obralio.PuTTY.Editors;

    /// <summary>
    /// Keyboard @ SendBuffer
    /// </summary>
    public delegate void SendBufferHandler(Keyboard sender, byte[] buffer);

    /// <summary>
    /// Keyboard @ SendFunctionKey
    /// </summary>
    public delegate void SendFunctionKeyHandler(Keyboard sender, string fkey, Modifiers modifiers);
}

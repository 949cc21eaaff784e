namespace Obralio.PuTTY {

    /// <summary>
    /// Terminal modifier keys.
    /// </summary>
    [System.Flags]
    public enum Modifiers : int {

        /// <summary>No modifiers.</summary>
        None = 0x0,

        /// <summary>Shift modifier.</summary>
        Shift = 0x01,

        /// <summary>Control modifier.</summary>
        Ctrl = 0x02,

        /// <summary>Alt modifier on most keyboard.</summary>
        AltGr = 0x04,

        /// <summary>Alt modifier on this keyboard.</summary>
        Alt = 0x80,

        /// <summary>Shift and Alt modifiers.</summary>
        ShiftAltGr = 0x05,

        /// <summary>Shift and Control modifiers.</summary>
        ShiftCtrl = 0x03,

        /// <summary>Shift, Control and Alt modifiers.</summary>
        ShiftCtrlAltGr = 0x07,

        /// <summary>Numlock modifier.</summary>
        NumLock = 0x0100,

        /// <summary>Applock modifier.</summary>
        AppLock = 0x0200,
    }
}

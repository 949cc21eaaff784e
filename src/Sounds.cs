/*
 * Enumerates sound kinds, separating keyboard taps for space, function and accent keys.
 */
namespace Obralio.PuTTY {

    internal enum Sounds {
        Beep,
        Minimize,
        KeyboardTap,
        KeyboardTapSpace,
        KeyboardTapFunction,
        KeyboardTapAccent
    }
}

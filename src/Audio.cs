/*
 * Plays short interface sounds through XNA. The static constructor loads six WAV assets once into
 * an array indexed by the Sounds enum, and Play looks one up by that index. Prepare and Play both
 * pump the XNA framework dispatcher first, and any exception is swallowed so a sound problem never
 * reaches the caller.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Obralio.PuTTY
{
    static class Audio
    {
        /// <summary>
        /// Indexed by casting a Sounds value to int, so only values 0 to 5 have a slot.
        /// </summary>
        private static readonly SoundEffect[] Effects = new SoundEffect[6];


        static void LoadSound(Sounds sound, string file)
        {
            using (var stream = TitleContainer.OpenStream("Assets/Sounds/" + file + ".wav"))
                Effects[(int) sound] = SoundEffect.FromStream(stream);
        }

        static Audio()
        {
            LoadSound(Sounds.Beep, "DialogBeep");
            LoadSound(Sounds.Minimize, "notif_1");
            LoadSound(Sounds.KeyboardTap, "KbdKeyTap");
            LoadSound(Sounds.KeyboardTapSpace, "KbdSpacebar");
            LoadSound(Sounds.KeyboardTapFunction, "KbdFunction");
            LoadSound(Sounds.KeyboardTapAccent, "KbdAccentPicker");
        }

        public static void Prepare()
        {
            // Allow sound playing
            try {
                FrameworkDispatcher.Update();
            }
            catch {
            }
        }

        public static void Play(Sounds sound)
        {
            try {
                FrameworkDispatcher.Update();
                var effect = Effects[(int) sound];
                // A slot that was never loaded stays null and is skipped without a sound.
                if (effect != null)
                    effect.Play();
            }
            catch {
            }
        }
    }
}

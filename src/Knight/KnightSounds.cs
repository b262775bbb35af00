/*
 * Holds the Knight's six sound clips; each one is generated on first access by the DealerSounds
 * Noise or Chime helper and then cached in a static field for later reads.
 */
using UnityEngine;

namespace ElriRio.Knight
{
    /// <summary>
    /// The Knight's sounds, generated procedurally by the dealer's sound helpers.
    /// </summary>
    public static class KnightSounds
    {
        /// <summary>
        /// Unity's overloaded null check makes a destroyed clip read as null, so it is generated
        /// again on the next access.
        /// </summary>
        static AudioClip clack, clonk, check, capture, tick, giveUp;

        /// <summary>The resting statue's tick: faint, hollow.</summary>
        public static AudioClip Tick => tick != null ? tick : (tick =
            ElriRio.Dealer.DealerSounds.Noise("KnightTick", 0.12f, 520f, 30f, 0.6f));

        /// <summary>The hunter called off: two descending notes.</summary>
        public static AudioClip GiveUp => giveUp != null ? giveUp : (giveUp =
            ElriRio.Dealer.DealerSounds.Chime("KnightGiveUp", new[] { 392.00f, 261.63f }, 0.20f));

        public static AudioClip Clack => clack != null ? clack : (clack =
            ElriRio.Dealer.DealerSounds.Noise("KnightClack", 0.30f, 150f, 16f, 0.95f));

        public static AudioClip Clonk => clonk != null ? clonk : (clonk =
            ElriRio.Dealer.DealerSounds.Noise("KnightClonk", 0.22f, 320f, 22f, 0.8f));

        public static AudioClip Check => check != null ? check : (check =
            ElriRio.Dealer.DealerSounds.Chime("KnightCheck", new[] { 329.63f, 466.16f }, 0.16f));

        public static AudioClip Capture => capture != null ? capture : (capture =
            ElriRio.Dealer.DealerSounds.Chime("KnightCapture", new[] { 466.16f, 329.63f, 164.81f }, 0.13f));
    }
}

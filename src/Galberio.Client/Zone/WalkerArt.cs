using System;
using UnityEngine;

namespace Galberio.Client.Zone
{
    /// <summary>
    /// The walker's animation frames: four directions with five frames each, stored in
    /// direction-major order.
    /// </summary>
    [CreateAssetMenu(menuName = "Galberio/Walker art", fileName = "WalkerArt")]
    public sealed class WalkerArt : ScriptableObject
    {
        public const int PerDirection = 5;
        public const int Directions = 4;

        /// <summary>True when all twenty frames were assigned.</summary>
        public bool IsUsable => Frames != null && Frames.Length == PerDirection * Directions;

        /// <summary>One frame; indexes are clamped into range, and null comes back when the art is not usable.</summary>
        public Sprite Of(int direction, int phase)
        {
            if (!IsUsable) { return null; }
            // Out-of-range input picks the nearest edge frame, so direction 7 draws direction 3.
            int d = Mathf.Clamp(direction, 0, Directions - 1);
            int p = Mathf.Clamp(phase, 0, PerDirection - 1);
            // Direction-major order: direction 2, phase 3 is at 2 * 5 + 3 = 13.
            return Frames[d * PerDirection + p];
        }

        public Sprite[] Frames = Array.Empty<Sprite>();
    }
}

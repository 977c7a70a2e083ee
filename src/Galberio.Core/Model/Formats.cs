using System.Collections.Generic;

namespace Galberio.Core.Model
{
    /// <summary>
    /// The format catalogue.
    /// </summary>
    public static class Formats
    {
        /// <summary>The Base format caps BST at 350.</summary>
        public const int BaseCap = 350;

        /// <summary>The Middle format caps BST at 450.</summary>
        public const int MiddleCap = 450;

        /// <summary>
        /// The BST cap a format imposes, or <c>null</c> if it imposes
        /// none.
        /// </summary>
        public static int? Cap(FormatId format) => format switch
        {
            FormatId.Base => BaseCap,
            FormatId.Middle => MiddleCap,
            _ => null,
        };

        /// <summary>
        /// Whether a species is eligible under a format — always true
        /// for a format without a cap, otherwise BST within the
        /// format's cap.
        /// </summary>
        public static bool Allows(FormatId format, Species species) =>
            !(Cap(format) is { } cap) || species.BaseStats.Total <= cap;

        /// <summary>Filters a roster down to only its eligible species.</summary>
        public static IEnumerable<Species> Legal(FormatId format, IEnumerable<Species> roster)
        {
            // Lazy: the roster is read only as the result is enumerated, and again on each
            // enumeration.
            foreach (Species species in roster)
                if (Allows(format, species)) yield return species;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace Galberio.Client.Battle
{
 /// <summary>
 /// The sprites of the world, kept out of the code: which picture is of which creature, front
 /// and back, is a table that fits on a screen, and an edit to a number should not be an edit to
 /// a file.
 /// </summary>
    [CreateAssetMenu(fileName = "CreatureArt", menuName = "Galberio/Creature art")]
    public sealed class CreatureArt : ScriptableObject
    {
        [System.Serializable]
        public struct Entry
        {
            public int species;
            public string creatureName;
            public Sprite front;
            public Sprite back;
        }

        [SerializeField] private List<Entry> entries = new List<Entry>();

        /// <summary>What is on the table, for the editor to look at.</summary>
        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>Replaces all of it, for when the sprites have been read again.</summary>
        public void Replace(List<Entry> fresh)
        {
            entries = fresh;
            // Dropping the cached map makes the next lookup rebuild it from the new entries.
            _bySpecies = null;
        }

        private Dictionary<int, Entry> _bySpecies;

        /// <summary>The front, or the back, of a species — or no picture at all.</summary>
        public Sprite Of(int species, bool mine)
        {
            // The map is built lazily on first use and kept until Replace is called.
            if (_bySpecies == null) _bySpecies = Build();

            if (!_bySpecies.TryGetValue(species, out Entry entry)) return null;
            // The player's creature is seen from behind and the foe's from the front.
            return mine ? entry.back : entry.front;
        }

        private Dictionary<int, Entry> Build()
        {
            Dictionary<int, Entry> map = new Dictionary<int, Entry>(entries.Count);
            // When two entries share a species, the later one in the list wins.
            foreach (Entry entry in entries) map[entry.species] = entry;
            return map;
        }
    }
}

using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Model
{
    // Resolves each roster species' position within its evolution line. Evolution is written as a
    // forward link (the preceding form points at its successor), so the roster alone does not tell us
    // which form starts a line. We find the heads (every species that nothing else evolves into) and walk
    // each chain to get every form's stage and the line length.
    public static class EvolutionLine
    {
        // Upper bound on how far a single chain is walked.
        private const int ChainLimit = 4;

        // Resolves each roster species' line from the roster's own evolution rules alone: a species is a
        // head when nothing in the roster evolves into it, and a chain runs until a step leaves the roster.
        // Roster order is preserved and every roster member gets a placement (a defensive fallback covers
        // any link that is closed but never walked, e.g. a cycle).
        public static IReadOnlyList<LinePosition> Resolve(IReadOnlyList<Species> roster)
        {
            var byId = new Dictionary<SpeciesId, Species>(roster.Count);
            foreach (var species in roster)
            {
                // With duplicate ids, the later species wins the lookup, and both roster entries
                // later receive the same placement.
                byId[species.Id] = species;
            }

            var evolvedInto = new HashSet<SpeciesId>();
            foreach (var species in roster)
            {
                if (species.EvolvesTo is EvolutionRule link)
                {
                    // Targets outside the roster are also recorded. This is harmless because only
                    // roster members are checked against the set.
                    evolvedInto.Add(link.Into);
                }
            }

            var placed = new Dictionary<SpeciesId, LinePosition>(roster.Count);
            foreach (var species in roster)
            {
                if (evolvedInto.Contains(species.Id))
                {
                    continue; // not a head: reached through the chain from its preceding form.
                }
                // When two heads evolve into the same form, the later walk overwrites that form's
                // placement and the forms after it.
                Walk(species, byId, placed);
            }

            // Defensive: any roster member still unplaced (closed but never walked, e.g. a cycle) gets a
            // line of its own.
            foreach (var species in roster)
            {
                // This also catches a form cut off by the chain cap. It is never a head because
                // its predecessor evolves into it, so it starts a line of its own.
                if (!placed.ContainsKey(species.Id))
                {
                    placed[species.Id] = new LinePosition(species, 0, 1);
                }
            }

            var ordered = new List<LinePosition>(roster.Count);
            foreach (var species in roster)
            {
                ordered.Add(placed[species.Id]);
            }
            return ordered;
        }

        // Walks one chain from its head through the roster's own rules, stopping when a step leaves the
        // roster or would exceed the cap, then writes every form's stage and line length.
        private static void Walk(Species head, Dictionary<SpeciesId, Species> byId, Dictionary<SpeciesId, LinePosition> placed)
        {
            var chain = new List<Species>();
            var current = head;
            while (true)
            {
                chain.Add(current);
                // The cap is checked after the add, so with a limit of 4 a chain holds at most
                // five forms, e.g. stages 0 to 4 with line length 5.
                if (current.EvolvesTo is not EvolutionRule link
                    || !byId.TryGetValue(link.Into, out var next)
                    || chain.Count > ChainLimit)
                {
                    break;
                }
                current = next;
            }

            for (var stage = 0; stage < chain.Count; stage++)
            {
                // The stage is the index from the head, e.g. a three-form chain gives stages 0, 1
                // and 2, each with length 3.
                placed[chain[stage].Id] = new LinePosition(chain[stage], stage, chain.Count);
            }
        }
    }
}

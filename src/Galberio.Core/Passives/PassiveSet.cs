/*
 * Defines a fixed catalogue of abilities and held items, each built from an id, a display name and
 * a list of passive effects, and indexes both catalogues by id. There are two ways to look them
 * up: the static GetAbility and GetItem throw on an unknown id, while the Book singleton, which
 * implements IPassiveLookup, returns null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galberio.Core.Contracts;

namespace Galberio.Core.Passives
{
	public static class PassiveSet
	{
		public static readonly AbilityId NoAbility = new AbilityId(0);
		public static readonly AbilityId Menace = new AbilityId(1);
		public static readonly AbilityId Quickening = new AbilityId(2);
		public static readonly AbilityId Untethered = new AbilityId(3);
		public static readonly AbilityId Stonehide = new AbilityId(4);
		public static readonly AbilityId Purity = new AbilityId(5);
		public static readonly AbilityId Ferocity = new AbilityId(6);
		public static readonly AbilityId Frostward = new AbilityId(7);

		public static readonly ItemId NoItem = new ItemId(0);
		public static readonly ItemId Vitalroot = new ItemId(1);
		public static readonly ItemId LifelineCord = new ItemId(2);
		public static readonly ItemId Bloodstone = new ItemId(3);
		public static readonly ItemId Wardstone = new ItemId(4);
		public static readonly ItemId Windstep = new ItemId(5);
		public static readonly ItemId Purebrand = new ItemId(6);
		public static readonly ItemId Warhand = new ItemId(7);

		/// <summary>
		/// Each entry's first argument is one of the ids above, so a new ability needs both a field
		/// and an entry here, or lookups by that id fail.
		/// </summary>
		public static readonly IReadOnlyList<Ability> Abilities = new[]
		{
			new Ability(NoAbility, "None", Array.Empty<PassiveEffect>()),
			new Ability(Menace, "Menace", new PassiveEffect[] { new OnEnterLowerFoeStat(StatId.Attack, 1) }),
			new Ability(Quickening, "Quickening", new PassiveEffect[] { new EndOfTurnRaiseOwnStat(StatId.Speed, 1) }),
			new Ability(Untethered, "Untethered", new PassiveEffect[] { new ImmuneToType(TypeId.Stone) }),
			new Ability(Stonehide, "Stonehide", new PassiveEffect[] { new ScaleDamageTaken(85) }),
			new Ability(Purity, "Purity", new PassiveEffect[] { new ImmuneToStatus(null) }),
			new Ability(Ferocity, "Ferocity", new PassiveEffect[] { new ScaleDamageDealt(120, 0) }),
			new Ability(Frostward, "Frostward", new PassiveEffect[] { new ImmuneToStatus(StatusId.Rime), new ImmuneToStatus(StatusId.Burn) }),
		};

		public static readonly IReadOnlyList<HeldItem> Items = new[]
		{
			new HeldItem(NoItem, "Nothing", Array.Empty<PassiveEffect>()),
			new HeldItem(Vitalroot, "Vitalroot", new PassiveEffect[] { new EndOfTurnHeal(6) }),
			new HeldItem(LifelineCord, "Lifeline Cord", new PassiveEffect[] { new SurviveOneLethalHit() }),
			new HeldItem(Bloodstone, "Bloodstone", new PassiveEffect[] { new ScaleDamageDealt(130, 10) }),
			new HeldItem(Wardstone, "Wardstone", new PassiveEffect[] { new ScaleDamageTaken(80) }),
			new HeldItem(Windstep, "Windstep Charm", new PassiveEffect[] { new ScaleOwnStat(StatId.Speed, 130) }),
			new HeldItem(Purebrand, "Purebrand", new PassiveEffect[] { new ImmuneToStatus(null) }),
			new HeldItem(Warhand, "Warhand", new PassiveEffect[] { new ScaleOwnStat(StatId.Attack, 120) }),
		};

		/// <summary>
		/// Nested, so it can read the private dictionaries; its GetAbility and GetItem return null
		/// for an id with no entry rather than throwing.
		/// </summary>
		public sealed class Book : IPassiveLookup
		{
			public static readonly Book Instance = new Book();
			public Ability GetAbility(AbilityId id) => AbilityById.TryGetValue(id, out var a) ? a : null;
			public HeldItem GetItem(ItemId id) => ItemById.TryGetValue(id, out var i) ? i : null;
		}

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for an id missing from the catalogue.
		/// </summary>
		public static Ability GetAbility(AbilityId id) => AbilityById[id];
		public static HeldItem GetItem(ItemId id) => ItemById[id];

		/// <summary>
		/// These dictionaries must stay declared after Abilities and Items, because static
		/// initializers run in text order and ToDictionary would otherwise read a null list;
		/// ToDictionary also throws if two entries share an id.
		/// </summary>
		static readonly Dictionary<AbilityId, Ability> AbilityById = Abilities.ToDictionary(a => a.Id);
		static readonly Dictionary<ItemId, HeldItem> ItemById = Items.ToDictionary(i => i.Id);
	}
}

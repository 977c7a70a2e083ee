using Galberio.Core.Contracts;

namespace Galberio.Core.Passives;

/// <summary>Where abilities and held items are found by id; null for an id it does not hold.</summary>
public interface IPassiveLookup
{
    Ability GetAbility(AbilityId id);
    HeldItem GetItem(ItemId id);
}

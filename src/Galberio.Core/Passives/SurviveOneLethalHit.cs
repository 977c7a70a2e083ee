namespace Galberio.Core.Passives
{
    /// <summary>
    /// Survive one lethal hit instead of dying
    /// </summary>
    public sealed record SurviveOneLethalHit : PassiveEffect
    {
    }
}

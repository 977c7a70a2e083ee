namespace Galberio.Core.Model;

/// <summary>The rule for stat stages: six steps each way, each step half the stat again.</summary>
public static class StatStage
{
    public const int Min = -6;
    public const int Max = 6;

    /// <summary>A stage held between <see cref="Min"/> and <see cref="Max"/>.</summary>
    public static int Clamp(int stage) => stage < Min ? Min : stage > Max ? Max : stage;

    /// <summary>The stat at a stage: +1 is 3/2, +2 is 4/2, -1 is 2/3, -2 is 2/4, rounding down.</summary>
    public static int Apply(int stat, int stage)
    {
        int s = Clamp(stage);
        return s >= 0 ? stat * (2 + s) / 2 : stat * 2 / (2 - s);
    }
}

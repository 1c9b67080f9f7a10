/*
 * Maps a difficulty to HP and damage multipliers along piecewise-linear curves, and maps a
 * distance to a stepped base regen.
 */
using Godot;

public class DifficultyScaling
{
    /// <summary>
    /// The segments meet at 2 and 4. For example, diff 3 gives 3 + 1 × 4 = 7, and inputs below 1
    /// give scales below 1.
    /// </summary>
    public static float GetHpScale(float diff)
    {
        if (diff <= 2f)
            return 1f + (diff - 1f) * 2f;        // 1 → 3
        if (diff <= 4f)
            return 3f + (diff - 2f) * 4f;        // 3 → 11
        return 11f + (diff - 4f) * 6f;           // 11 → 23
    }

    public static float GetDmgScale(float diff)
    {
        if (diff <= 2f)
            return 1f + (diff - 1f) * 1f;        // 1 → 2
        if (diff <= 4f)
            return 2f + (diff - 2f) * 1.5f;      // 2 → 5
        return 5f + (diff - 4f) * 2f;            // 5 → 9
    }

    /// <summary>
    /// Each bound is an exclusive upper limit, so dist 100 returns 2.
    /// </summary>
    public static float GetBaseRegen(float dist)
    {
        if (dist < 100f) return 0.5f;
        if (dist < 300f) return 2f;
        if (dist < 500f) return 5f;
        if (dist < 1000f) return 10f;
        return 20f;
    }
}

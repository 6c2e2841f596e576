/*
 * Maps star counts to attack speed multipliers, from 1 below two stars to 1.30 at five or more.
 */
namespace TabsTeamfightTactics.Next;

public static class StarRules
{
    public static float AttackSpeedMultiplier(int stars) => stars switch
    {
        >= 5 => 1.30f,
        4 => 1.20f,
        3 => 1.10f,
        2 => 1.05f,
        _ => 1f
    };
}

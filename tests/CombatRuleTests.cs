/*
 * Checks the combat rules with fixed inputs: attack selection by distance and flags, pursuit and
 * advance limits, facing alignment, and the ledgers that stop a rock, a beam pulse or a charge
 * from damaging the same target twice.
 */
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class CombatRuleTests
{
    [Fact]
    public void AttackChoiceFollowsRangeCooldownsAndAccess()
    {
        // SelectAttack returns an attack index, or -1 when none fits. The booleans are positional,
        // so adding or removing one changes which case every row tests.
        Assert.Equal(2, CombatRules.SelectAttack(3f, true, true));
        Assert.Equal(5, CombatRules.SelectAttack(5f, true, true, true, true));
        Assert.Equal(-1, CombatRules.SelectAttack(3f, false, true));
        Assert.Equal(5, CombatRules.SelectAttack(10f, false, true, true));
        Assert.Equal(-1, CombatRules.SelectAttack(10f, false, true, true, true, true, true, false));
        Assert.Equal(6, CombatRules.SelectAttack(20f, false, true, false, true, true, true, true, true, true));
        Assert.Equal(7, CombatRules.SelectAttack(30f, false, true, false, true, true, true, true, false, false, true, true));
        Assert.Equal(4, CombatRules.SelectAttack(30f, false, true, false, true, true, true, true, false, false, true, true, false));
        // With these flags nothing is chosen at 61 units, although 30 units still gives an attack
        // in the rows above.
        Assert.Equal(-1, CombatRules.SelectAttack(61f, false, true));
    }

    [Fact]
    public void PursuitEndsPastAwarenessOrTheHomeLeash()
    {
        // The first argument is allowed up to 120 and the second up to 200, both inclusive; going
        // one unit past either limit ends pursuit.
        Assert.True(CombatRules.CanPursue(120f, 200f));
        Assert.False(CombatRules.CanPursue(121f, 10f));
        Assert.False(CombatRules.CanPursue(10f, 201f));
        // The last argument has an inclusive upper bound of 0.05: 0.05 is allowed and 0.06 is
        // refused. At 1 against 2 the call is refused whatever that argument is.
        Assert.False(CombatRules.CanAdvance(false, 1f, 2f, 0f));
        Assert.False(CombatRules.CanAdvance(false, 3f, 2f, 0.06f));
        Assert.True(CombatRules.CanAdvance(false, 3f, 2f, 0.05f));
    }

    [Fact]
    public void AnAttackWaitsUntilTheGuardianFacesWithinEightDegrees()
    {
        Quaternion facing = Quaternion.identity;
        // The target is 8 degrees off to the side and 3 units up. This passes only if height is
        // ignored and 8 degrees counts as inside, while 9 degrees the other way is out.
        Assert.True(GuardianTurning.Aligned(facing, Quaternion.Euler(0f, 8f, 0f) * Vector3.forward * 5f + Vector3.up * 3f));
        Assert.False(GuardianTurning.Aligned(facing, Quaternion.Euler(0f, -9f, 0f) * Vector3.forward));
    }

    [Fact]
    public void LedgersLetEachRockPulseOrRushHitATargetOnce()
    {
        var rocks = new BarrageDamageLedger();
        // For target 1, rock 0 lands at time 1 and cannot land again at time 2. Rock 1 at 1.1 is
        // refused, rock 2 at 1.2 passes, and rock 0 passes again when the third argument is true.
        Assert.True(rocks.Cross(1, 0, false, 1f, true, 0.18f));
        Assert.False(rocks.Cross(1, 0, false, 2f, true, 0.18f));
        Assert.False(rocks.Cross(1, 1, false, 1.1f, true, 0.18f));
        Assert.True(rocks.Cross(1, 2, false, 1.2f, true, 0.18f));
        Assert.True(rocks.Cross(1, 0, true, 1.2f, true, 0.18f));
        Assert.False(rocks.Cross(2, 3, false, 1f, false, 0.18f));
        Assert.False(rocks.Cross(2, 3, false, 5f, true, 0.18f));
        var pulses = new BeamPulseLedger();
        // Pulse 0 is refused whatever the last argument is; pulse 1 is accepted with it true.
        Assert.False(pulses.Cross(7, 0, false));
        Assert.False(pulses.Cross(7, 0, true));
        Assert.True(pulses.Cross(7, 1, true));
        var charge = new ChargeDamageLedger();
        // The charge ledger admits target 7 once, and again only when the second argument is true.
        Assert.True(charge.Cross(7, false, true));
        Assert.False(charge.Cross(7, false, true));
        Assert.True(charge.Cross(7, true, true));
    }
}

/*
 * Tests GuardianCombatants on characters built by hand rather than in the example world.
 * Guardian() stops any running game, adds a CharacterManager and builds a character marked with
 * GuardianIdentity at the origin. Someone places other characters along the x axis. The tests
 * cover who may be fought or damaged, how a foe is chosen, and how the body capsule follows the
 * transform's scale.
 */
using LeylineGuardian;
using UnityEngine;
using Xunit;

public class CombatantsTests
{
    static readonly Vector3 Home = new Vector3(0f, 0f, 0f);

    static Character Guardian()
    {
        Game.Stop();
        new GameObject("managers").AddComponent<CharacterManager>();
        Character guardian = CharacterBuilder.Build("Leyline Guardian", Character.Factions.Bandits, Home, Quaternion.identity, true, 1000f);
        guardian.gameObject.AddComponent<GuardianIdentity>();
        return guardian;
    }

    static Character Someone(string name, Character.Factions faction, float x) =>
        CharacterBuilder.Build(name, faction, new Vector3(x, 0f, 0f), Quaternion.identity, true);

    [Fact]
    public void TheGuardianFightsPlayersAndHumanoidsButNotAnimalsItselfOrTheDead()
    {
        Character guardian = Guardian();
        Character player = Someone("Player", Character.Factions.Player, 5f);
        Character bandit = Someone("Bandit", Character.Factions.Bandits, 6f);
        Character hyena = Someone("Hyena", Character.Factions.Animals, 7f);
        // The twin shares the bandit faction but carries GuardianIdentity, so it is refused as a
        // foe, just like the guardian itself.
        Character twin = Someone("Other guardian", Character.Factions.Bandits, 8f);
        twin.gameObject.AddComponent<GuardianIdentity>();
        Assert.True(GuardianCombatants.CanFight(guardian, player));
        Assert.True(GuardianCombatants.CanFight(guardian, bandit));
        Assert.False(GuardianCombatants.CanFight(guardian, hyena));
        Assert.False(GuardianCombatants.CanFight(guardian, guardian));
        Assert.False(GuardianCombatants.CanFight(guardian, twin));
        Assert.False(GuardianCombatants.CanFight(guardian, null));
        // At zero health the player can no longer be fought but can still be damaged, while an
        // animal can be neither.
        player.Stats.SetHealth(0f);
        Assert.False(GuardianCombatants.CanFight(guardian, player));
        Assert.True(GuardianCombatants.CanDamage(guardian, player));
        Assert.False(GuardianCombatants.CanDamage(guardian, hyena));
    }

    [Fact]
    public void ChoiceKeepsTheCurrentFoeElseTakesTheNearest()
    {
        Character guardian = Guardian();
        Character far = Someone("Far bandit", Character.Factions.Bandits, 40f);
        Character near = Someone("Near bandit", Character.Factions.Bandits, 10f);
        Character[] world = GuardianCombatants.World();
        // The far bandit is kept because it is the current foe, even though the near one is 30
        // units closer; with no current foe, the nearer bandit wins.
        Assert.Same(far, GuardianCombatants.Choose(guardian, far, world, Home));
        Assert.Same(near, GuardianCombatants.Choose(guardian, null, world, Home));
    }

    [Fact]
    public void BodyIsTheControllerCapsuleScaledLikeItsTransform()
    {
        Character guardian = Guardian();
        guardian.transform.localScale = new Vector3(2f, 3f, 1f);
        // With scale (2, 3, 1), height follows the y scale and radius the x scale: 1.8 × 3 = 5.4
        // and 0.35 × 2 = 0.7.
        GuardianCombatants.Body(guardian, out Vector3 feet, out float height, out float radius);
        Assert.Equal(Home, feet);
        Assert.Equal(1.8f * 3f, height, 3);
        Assert.Equal(0.35f * 2f, radius, 3);
    }
}

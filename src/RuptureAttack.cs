/*
 * Runs one three-burst rupture cast. Begin records the caster and seed and shows the effects. Each
 * Advance then builds a burst's pattern once the clock passes its mark, using the target and
 * velocity given on that call, and reports hits while the burst's danger window overlaps the
 * frame. Earlier bursts pass their rocks and spikes to later ones so the layouts avoid each other.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeylineGuardian
{
    internal sealed class RuptureAttack
    {
        private readonly RuptureGround terrain;
        private readonly RuptureEffects effects;
        private int seed;
        private Vector3 caster;

        internal int Seed { get { return seed; } }
        internal Vector3 Caster { get { return caster; } }
        internal bool Active { get; private set; }
        /// <summary>
        /// Target and velocity captured when each burst was built, indexed by burst 0 to 2; Cancel
        /// leaves them as they were.
        /// </summary>
        internal readonly Vector3[] MarkTargets = new Vector3[3];
        internal readonly Vector3[] MarkVelocities = new Vector3[3];
        internal readonly RupturePattern[] Patterns = new RupturePattern[3];

        internal RuptureAttack(GuardianModel model, int mask, Transform owner)
        {
            terrain = new RuptureGround(mask, owner);
            effects = new RuptureEffects(model);
        }

        internal RuptureEffects Effects { get { return effects; } }

        internal void Begin(Vector3 position, int randomSeed)
        {
            // Clearing first lets a new cast restart all three bursts.
            Cancel();
            caster = position;
            seed = randomSeed;
            Active = true;
            effects.Show();
        }

        internal void Advance(float before, float now, Vector3 target, Action<int, RupturePattern> hit)
        {
            Advance(before, now, target, Vector3.zero, hit);
        }

        /// <summary>
        /// The hit callback runs on every call whose before-to-now span overlaps the time from a
        /// burst's eruption to its last scatter delay plus danger time, so it can fire on several
        /// frames in a row.
        /// </summary>
        internal void Advance(float before, float now, Vector3 target, Vector3 velocity,
            Action<int, RupturePattern> hit)
        {
            if (!Active) return;
            for (int i = 0; i < 3; i++)
            {
                if (Patterns[i] == null && now >= RuptureRules.Marks[i])
                    BuildPattern(i, target, velocity);
                if (Patterns[i] == null) continue;
                // These are set before hit runs because ContactActive reads them.
                Patterns[i].ContactBefore = before;
                Patterns[i].ContactNow = now;
                if (now >= RuptureRules.Eruptions[i] &&
                    before <= RuptureRules.Eruptions[i] + RuptureRules.ScatterLastDelay + RuptureRules.ScatterDanger &&
                    hit != null) hit(i, Patterns[i]);
            }
            effects.Apply(Patterns, now);
        }

        internal void BuildPattern(int i, Vector3 target, Vector3 velocity)
        {
            // Each burst is built only once per cast; out-of-range indices are ignored.
            if (i < 0 || i > 2 || Patterns[i] != null) return;
            MarkTargets[i] = target; MarkVelocities[i] = velocity;
            var occupied = new List<Vector3>();
            foreach (var existing in Patterns)
            {
                if (existing == null) continue;
                occupied.AddRange(existing.LaneRocks);
                foreach (var spike in existing.Scattered) occupied.Add(spike.Position);
            }
            // With seed 100, burst 1 gets pattern seed 8019 and effect seed 171.
            Patterns[i] = new RupturePattern(terrain, caster, target, velocity, i, seed + i * 7919, occupied);
            effects.Build(Patterns[i], i, seed + i * 71);
        }

        internal void Cancel()
        {
            Active = false; Array.Clear(Patterns, 0, 3); effects.Clear();
        }

        internal void Dispose()
        {
            Cancel(); effects.Dispose();
        }
    }
}

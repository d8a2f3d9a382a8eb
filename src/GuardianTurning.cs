/*
 * Turns a rotation about the vertical axis toward a flattened direction, speeding up at four times
 * the rate cap and slowing so it can stop on the target. Speed carries over between Step calls,
 * and Stop resets it. Stepping and GaitRate read Speed; Error and Aligned are stateless checks on
 * the same flattened error.
 */
using UnityEngine;

namespace LeylineGuardian
{
    /// <summary>Keeps turn speed stable on frames of different length.</summary>
    public sealed class GuardianTurning
    {
        public const float WalkRate = 105f;
        public const float AttackTolerance = 8f;
        public const float MaximumStepTime = 0.05f;
        public float Speed { get; private set; }
        public bool Stepping
        {
            get
            {
                return Mathf.Abs(Speed) > AttackTolerance;
            }
        }
        public void Stop()
        {
            Speed = 0f;
        }
        public static float Error(Quaternion current, Vector3 direction)
        {
            direction.y = 0f;
            return direction.sqrMagnitude < 0.0001f ? 0f : Vector3.SignedAngle(current * Vector3.forward, direction, Vector3.up);
        }
        public static bool Aligned(Quaternion current, Vector3 direction)
        {
            return Mathf.Abs(Error(current, direction)) <= AttackTolerance;
        }
        public Quaternion Step(Quaternion current, Vector3 direction, float dt, float rate = WalkRate)
        {
            direction.y = 0f;
            if (dt <= 0f)
            {
                return current;
            }
            if (direction.sqrMagnitude < 0.0001f || rate <= 0f)
            {
                Stop();
                return current;
            }
            float remaining = Error(current, direction);
            // Frame time is capped at 0.05 s, so one long frame cannot make a large jump.
            float clamped = Mathf.Min(dt, MaximumStepTime);
            if (Mathf.Abs(remaining) < 0.02f)
            {
                Stop();
                return current;
            }

            // The speed sqrt(2·a·|error|) is the fastest that can still slow to zero at the
            // target. For example, rate 105 and error 10° give a = 420 and sqrt(8400) ≈ 91.7 °/s.
            float acceleration = rate * 4f;
            // A realizable stop profile keeps every frame under its rate cap.
            float arrivalRate = Mathf.Sign(remaining) * Mathf.Min(rate, Mathf.Sqrt(2f * acceleration * Mathf.Abs(remaining)));
            Speed = Mathf.MoveTowards(Speed, arrivalRate, acceleration * clamped);
            Speed = Mathf.Clamp(Speed, -rate, rate);
            float step = Speed * clamped;
            // A step that would pass the target in the turn direction lands exactly on it and
            // zeroes Speed.
            if (Mathf.Sign(step) == Mathf.Sign(remaining) && Mathf.Abs(step) >= Mathf.Abs(remaining))
            {
                step = remaining;
                Stop();
            }
            return (Quaternion.AngleAxis(step, Vector3.up) * current).normalized;
        }
        public float GaitRate(float groundSpeed)
        {
            return Mathf.Clamp(Mathf.Max(groundSpeed / 0.538f, Mathf.Abs(Speed) / WalkRate * 0.9f), 0.15f, 6f);
        }
    }
}

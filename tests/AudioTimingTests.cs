/*
 * Pins GuardianAudioTiming: a cue at c fires when previous < c <= current, so a step from 0.4 to
 * 0.5 fires for 0.5 but not for 0.4. A wrapped walk step from 1.55 to 0.05 covers 1.58 and 0.02
 * but not 0.8.
 */
using LeylineGuardian;
using Xunit;

public class AudioTimingTests
{
    [Fact]
    public void ACueFiresOnceInTheHalfOpenStep()
    {
        Assert.False(GuardianAudioTiming.Crossed(0.4f, 0.5f, 0.4f));
        Assert.True(GuardianAudioTiming.Crossed(0.4f, 0.5f, 0.5f));
        Assert.False(GuardianAudioTiming.Crossed(0.5f, 0.6f, 0.5f));
    }

    [Fact]
    public void AWrappedWalkStepCoversTheEndAndTheStart()
    {
        Assert.True(GuardianAudioTiming.WalkCrossed(1.55f, 0.05f, 1.58f, true));
        Assert.True(GuardianAudioTiming.WalkCrossed(1.55f, 0.05f, 0.02f, true));
        Assert.False(GuardianAudioTiming.WalkCrossed(1.55f, 0.05f, 0.8f, true));
    }
}

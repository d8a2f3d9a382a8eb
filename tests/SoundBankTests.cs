using System.IO;
using LeylineGuardian;
using Xunit;

public class SoundBankTests
{
    [Fact]
    public void AMissingAudioFolderIsRefused()
    {
        Assert.Throws<DirectoryNotFoundException>(() => GuardianSoundBank.Load(Path.Combine(Path.GetTempPath(), "no-such-leyline-audio")));
    }

    [Fact]
    public void TheBankHoldsEverySoundOfTheFolderByName()
    {
        using (GuardianSoundBank bank = GuardianSoundBank.Load(Path.Combine(System.AppContext.BaseDirectory, "Audio")))
        {
            Assert.NotNull(bank.Clip("core_hum"));
            Assert.Equal(1f, bank.Clip("core_hum").length, 2);
            Assert.NotNull(bank.Clip("step_5"));
            Assert.Null(bank.Clip("step"));
        }
    }
}

using Castle.Components.Validator;
using Xunit;

namespace Enterprise.Tests.MonoRail
{
    public static class TestTexts
    {
        public static string Required => "påkrevd";
        public static string Unequal => "ulike";
        public static string OldMissing => "gammelt mangler";
    }

    public class TestPasswords
    {
        [ValidateNonEmpty(ErrorMessageKey = "Required", ResourceType = typeof(TestTexts))]
        [ValidateLength(8, 50)]
        public string Password { get; set; }

        [ValidateSameAs("Password", ErrorMessageKey = "Unequal", ResourceType = typeof(TestTexts))]
        public string RepeatPassword { get; set; }

        [ValidateNonEmpty(ErrorMessageKey = "OldMissing", ResourceType = typeof(TestTexts), RunWhen = RunWhen.Insert)]
        public string OrigPassword { get; set; }
    }

    public class ValidatorTests
    {
        [Fact]
        public void EverytimeRulesAlwaysRunAndPhaseRulesOnlyInTheirPhase()
        {
            var runner = new ValidatorRunner(new CachedValidationRegistry());
            var bad = new TestPasswords { Password = "short", RepeatPassword = "other" };
            var good = new TestPasswords { Password = "long enough", RepeatPassword = "long enough" };

            Assert.False(runner.IsValid(bad, RunWhen.Update));
            Assert.Equal(new[] { "Password must be between 8 and 50 characters long", "ulike" }, runner.GetErrorSummary(bad).ErrorMessages);
            Assert.True(runner.IsValid(good));
            Assert.False(runner.IsValid(good, RunWhen.Insert));
            Assert.Equal(new[] { "gammelt mangler" }, runner.GetErrorSummary(good).ErrorMessages);
        }
    }
}

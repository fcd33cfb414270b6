using System;
using System.IO;
using System.Text;
using Docflow2.Core;
using Xunit;

namespace Docflow2.Tests
{
    public class LicenseServiceTests
    {
        private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Theory]
        [InlineData(true, false, 0, true)]
        [InlineData(true, false, null, true)]
        [InlineData(true, false, 3, false)]
        [InlineData(true, true, 0, false)]
        [InlineData(false, false, 0, false)]
        public void ShouldLockPaidFeatures_LocksOnlyWhenEnforcedUnactivatedAndNoTrialLeft(bool enforcement, bool activated, int? trialLeft, bool locked)
        {
            Assert.Equal(locked, LicenseService.ShouldLockPaidFeatures(enforcement, activated, trialLeft));
        }

        [Theory]
        [InlineData("not-a-code")]
        [InlineData("!!!.###")]
        [InlineData(".abc")]
        public void TryVerify_RefusesMalformedCodeAsFormat(string code)
        {
            Assert.False(LicenseService.TryVerify(code, out var payload, out var reason));
            Assert.Null(payload);
            Assert.Equal("format", reason);
        }

        [Fact]
        public void TryVerify_RefusesWrongSignature_AndEvaluateReportsIt()
        {
            var payload = B64Url(Encoding.UTF8.GetBytes("{\"id\":\"L-1\",\"plan\":\"pro\"}"));
            var code = payload + "." + B64Url(new byte[64]);
            Assert.False(LicenseService.TryVerify(code, out _, out var reason));
            Assert.Equal("signature", reason);

            var ev = LicenseService.Evaluate(code, DateTime.UtcNow, "WORKGROUP");
            Assert.False(ev.activated);
            Assert.Equal("signature", ev.reason);
            Assert.Null(ev.plan);
        }

        [Fact]
        public void Evaluate_EmptyCodeIsNotActivated()
        {
            var ev = LicenseService.Evaluate(null, DateTime.UtcNow, "WORKGROUP");
            Assert.False(ev.activated);
            Assert.Equal("none", ev.reason);
        }

        [Fact]
        public void IntegrityCheck_FailsWhenAStartupHookIsSet()
        {
            Assert.True(IntegrityCheck.IsEnvironmentClean());
            Environment.SetEnvironmentVariable("DOTNET_STARTUP_HOOKS", "/tmp/hook.dll");
            try { Assert.False(IntegrityCheck.IsEnvironmentClean()); }
            finally { Environment.SetEnvironmentVariable("DOTNET_STARTUP_HOOKS", null); }
        }
    }

    // license.json は1つなので、このクラスのテストは順に走る（xunit はクラス内を並列にしない）
    public class LicenseStoreTests
    {
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Navicraft", "license.json");
        private static readonly DateTime Now = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

        public LicenseStoreTests()
        {
            if (File.Exists(StorePath)) File.Delete(StorePath);
        }

        [Fact]
        public void Data_SurvivesSave_AndBadFileGivesDefaults()
        {
            var s = new LicenseStore();
            Assert.True(s.Data.cfgEnforcement);
            Assert.Equal(30, s.Data.cfgTrialDays);
            s.Data.code = "abc.def";
            s.Data.cfgEnforcement = false;
            s.Data.dailyMcpCount = 2;
            s.Data.recordStructure = true;
            s.Save();

            var back = new LicenseStore();
            Assert.Equal("abc.def", back.Data.code);
            Assert.False(back.Data.cfgEnforcement);
            Assert.Equal(2, back.Data.dailyMcpCount);
            Assert.True(back.Data.recordStructure);

            File.WriteAllText(StorePath, "{ broken");
            Assert.True(new LicenseStore().Data.cfgEnforcement);
            Assert.Null(new LicenseStore().Data.code);
        }

        [Fact]
        public void Trial_StartsOnlyFromAvailable_AndCountsDownToZero()
        {
            var s = new LicenseStore();
            Assert.Equal("none", s.TrialState(Now, 0));
            Assert.False(s.StartTrial(Now, 0));
            Assert.Equal("available", s.TrialState(Now, 30));
            Assert.Equal(0, s.TrialDaysRemaining(Now, 30));

            Assert.True(s.StartTrial(Now, 30));
            Assert.False(s.StartTrial(Now.AddDays(1), 30));
            Assert.Equal("active", s.TrialState(Now, 30));
            Assert.Equal(30, s.TrialDaysRemaining(Now, 30));
            Assert.Equal(1, new LicenseStore().TrialDaysRemaining(Now.AddDays(29.5), 30));
            Assert.Equal(0, s.TrialDaysRemaining(Now.AddDays(30), 30));
            Assert.Equal(0, s.TrialDaysRemaining(Now.AddDays(45), 30));
            Assert.Equal("expired", s.TrialState(Now.AddDays(31), 30));
        }

        [Fact]
        public void TouchStartup_DetectsClockRollback_AndBlocksTheTrial()
        {
            new LicenseStore().TouchStartup(Now);

            var slightlyBehind = new LicenseStore();
            slightlyBehind.TouchStartup(Now.AddMinutes(-50));
            Assert.False(slightlyBehind.ClockRollbackSuspected);

            var rolledBack = new LicenseStore();
            rolledBack.TouchStartup(Now.AddHours(-2));
            Assert.True(rolledBack.ClockRollbackSuspected);
            Assert.False(rolledBack.StartTrial(Now.AddHours(-2), 30));
            Assert.Equal("available", rolledBack.TrialState(Now.AddHours(-2), 30));

            var started = new LicenseStore();
            Assert.True(started.StartTrial(Now, 30));
            var later = new LicenseStore();
            later.TouchStartup(Now.AddDays(-3));
            Assert.Equal(0, later.TrialDaysRemaining(Now.AddDays(-3), 30));
        }

        [Fact]
        public void TouchStartup_TakesInCountsSavedByAnotherStore()
        {
            var app = new LicenseStore();
            var cli = new LicenseStore();
            cli.Data.dailyMcpCount = 3;
            cli.Save();

            app.TouchStartup(Now);
            Assert.Equal(3, app.Data.dailyMcpCount);
            app.Save();
            Assert.Equal(3, new LicenseStore().Data.dailyMcpCount);
        }
    }
}

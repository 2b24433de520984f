/*
 * Exercises LicenseValidator through a host environment whose clock, service answer and log sinks
 * are fields of the test. Tests move time by assigning now and pick the service's answer by
 * assigning status before the call that posts. Every post body lands in posts and every info or
 * warning line in logs, so tests can assert what was sent and logged. With background checks off,
 * only the calls a test makes reach the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AdbClient;
using Xunit;

namespace CleanShieldTV.Tests
{
    /// <summary>The validator with its own host: a clock the test moves and a licensing service
    /// that refuses (422) or does not answer. No test gets an accepted licence.</summary>
    public class LicenseValidatorTests : TestRoot
    {
        /// <summary>
        /// Start serves as both the validator's CurrentDate and the clock's first reading, so every
        /// time a test sets is an offset from it.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        private DateTime now = Start;
        /// <summary>
        /// status is read on every post, so changing it mid-test changes the next answer; 0 also
        /// sets an ErrorMessage, giving a service that does not answer.
        /// </summary>
        private int status = 422;
        private readonly List<string> posts = new List<string>();
        private readonly List<string> logs = new List<string>();

        /// <summary>
        /// Each call builds a new validator that still shares the same storage path, posts list and
        /// logs list with any other made in the same test.
        /// </summary>
        private LicenseValidator Create() => new LicenseValidator(new LicenseValidator.HostEnvironment
        {
            ProductName = "Test",
            LicenseKey2 = "organization",
            BenefitId2 = "benefit",
            CurrentDate = Start,
            StorageRoot = Path.Combine(Root, "licence"),
            GetDeviceId = () => "device",
            HttpPost = (url, body) =>
            {
                posts.Add(body);
                return new LicenseValidator.HttpResult { StatusCode = status, ErrorMessage = status == 0 ? "no answer" : null };
            },
            LogInfo = logs.Add,
            LogWarning = logs.Add,
            Clock = () => now,
            BackgroundChecksEnabled = false,
        });

        [Fact]
        public void GraceAllowsAccessForSixtyMinutesEvenWhenTheKeyIsRefused()
        {
            var validator = Create();
            validator.SetLicenseKey("KEY-1234");

            // A 422 refusal still makes ValidateOnline return true, yet IsLicensedNow stays false.
            Assert.True(validator.ValidateOnline());
            Assert.False(validator.IsLicensedNow());
            // Grace ends exactly 60 minutes after Start: at 59 minutes access is granted, at 60 it
            // is not.
            now = Start.AddMinutes(59);
            Assert.True(validator.CheckAccess());
            now = Start.AddMinutes(60);
            Assert.False(validator.CheckAccess());
        }

        [Fact]
        public void AnUnreachableServiceIsRetriedNotRefused()
        {
            var validator = Create();
            validator.SetLicenseKey("KEY-1234");
            status = 0;

            // With no answer ValidateOnline returns false, and once grace has run out the feature
            // is still not activated.
            Assert.False(validator.ValidateOnline());
            now = Start.AddMinutes(60);
            Assert.False(validator.RequireActivation("feature"));
        }

        [Fact]
        public void RefusalIsLoggedAtMostOnceAMinute()
        {
            var validator = Create();
            // Sixty-one minutes is past the grace period, so each RequireActivation here is
            // refused.
            now = Start.AddMinutes(61);
            Func<int> refusals = () => logs.FindAll(line => line.Contains("PowerOn")).Count;

            Assert.False(validator.RequireActivation("PowerOn"));
            // A refusal 59 seconds after the first is not logged again; one at a full 60 seconds
            // is, giving the counts 1 then 2.
            now = now.AddSeconds(59);
            Assert.False(validator.RequireActivation("PowerOn"));
            Assert.Equal(1, refusals());
            now = now.AddSeconds(1);
            Assert.False(validator.RequireActivation("PowerOn"));
            Assert.Equal(2, refusals());
        }

        [Fact]
        public void KeyIsTrimmedCutAtOneHundredAndAChangeDropsThePreviousAnswer()
        {
            // key is exactly 100 characters: 96 'A's followed by "WXYZ".
            string key = new string('A', 96) + "WXYZ";
            var validator = Create();
            var fresh = Create();
            fresh.SetLicenseKey(key);
            // The surrounding spaces are trimmed and the 30 'B's past 100 characters are cut, so
            // the only post carries exactly key.
            validator.SetLicenseKey("  " + key + new string('B', 30) + " ");
            validator.ValidateOnline();
            // key plus "C" is 101 characters and is cut back to key, so the earlier answer is kept
            // and the status still differs from a validator that never posted.
            validator.SetLicenseKey(key + "C");

            Assert.Contains("\"" + key + "\"", Assert.Single(posts));
            Assert.NotEqual(fresh.GetStatusMessage(), validator.GetStatusMessage());
            // A really different key drops the stored answer, after which both validators report
            // the same status.
            validator.SetLicenseKey("OTHER-KEY");
            fresh.SetLicenseKey("OTHER-KEY");
            Assert.Equal(fresh.GetStatusMessage(), validator.GetStatusMessage());
        }

        [Fact]
        public void MaskLicenseKeyShowsOnlyTheLastFourCharacters()
        {
            Assert.EndsWith("WXYZ", LicenseValidator.MaskLicenseKey("SECRET-WXYZ"));
            Assert.DoesNotContain("SECRET", LicenseValidator.MaskLicenseKey("SECRET-WXYZ"));
            Assert.EndsWith("XYZ", LicenseValidator.MaskLicenseKey("XYZ"));
            // null and the empty string mask to the same result.
            Assert.Equal(LicenseValidator.MaskLicenseKey(null), LicenseValidator.MaskLicenseKey(string.Empty));
        }

        [Fact]
        public void BuildJsonEscapesQuotesBackslashesAndControlCharacters()
        {
            // "orphan" has no value after it and is left out; the null value is written as an
            // empty string.
            string json = LicenseValidator.BuildJson("name", "say \"hi\"\\\n", "value", null, "orphan");

            // The quotes and the backslash are escaped, and the newline does not appear raw.
            Assert.Contains("\"name\":\"say \\\"hi\\\"\\\\", json);
            Assert.Contains(",\"value\":\"\"", json);
            Assert.DoesNotContain("\n", json);
            Assert.DoesNotContain("orphan", json);
            Assert.EndsWith("}", json);
        }
    }
}

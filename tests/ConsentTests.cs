/*
 * Tests consent handling through the policy registry key, the enrollment file and a simulated
 * device from TestDevice. The constructor prepares a default device and removes the local
 * configuration so the embedded default loads. It then uses reflection to reset the consent
 * singleton's private model field to the old model. SetConsent writes flags that Policy reads
 * back, and Record sorts each record into strings. The rule-engine theory varies product, build ID
 * and born-on date to show which rule chooses the model and that the choice is written to the key.
 * Dispose removes the consent key and the enrollment file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealth.CustomExceptions;
using IXVEVO.SmartHealth.Enrollment;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>
    /// Consent flags in the policy key, the consent record each platform's determiners give, and
    /// the consent model the rules choose for a device (default configuration, WMI device file).
    /// </summary>
    public class ConsentTests : IDisposable
    {
        private const string ConsentKey = @"SOFTWARE\Policies\IXVEVO\Consent";

        public ConsentTests()
        {
            TestDevice.Use();
            File.Delete(ConfigManager.LocalConfigFilePath);
            // Loading right after the delete puts the embedded default configuration, whose rules
            // the engine theory depends on, into the singleton.
            ConfigManager.GetInstance().LoadLocalData();
            // The model other tests' consent passes chose stays on the singleton: start from the old one.
            typeof(ConsentManager).GetField("consentModelForDevice", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(ConsentManager.GetInstance(), ConsentModel.OldConsentModel);
        }

        /// <summary>
        /// Deleting the consent key and the enrollment file keeps flags and PINs from reaching the
        /// next test's record.
        /// </summary>
        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ConsentKey, false);
            File.Delete(EnrollmentManager.EnrollmentConfigFilePath);
        }

        /// <summary>
        /// Sorting before converting to strings makes the comparison independent of the order in
        /// which the determiners return their entries.
        /// </summary>
        private static string[] Record(SupportedPlatformTypes platform) =>
            ConsentManager.GetInstance().GetConsentRecord(platform).OrderBy(c => c).Select(c => c.ToString()).ToArray();

        /// <summary>
        /// Registry.GetValue returns the null default when the value is missing and null when the
        /// key is missing, so unset flags compare equal to null.
        /// </summary>
        private static object Policy(string name) => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + ConsentKey, name, null);

        [Theory]
        [InlineData(true, new[] { ConsentFlagEnum.AllowSupport })]
        [InlineData(false, new[] { ConsentFlagEnum.AllowProductEnhancement, ConsentFlagEnum.AllowMarketing, ConsentFlagEnum.AllowTPEntitlements })]
        public void SetConsentWritesEachFlagAndItsSource(bool managed, ConsentFlagEnum[] flags)
        {
            ConsentManager.SetConsent(flags.ToList(), managed);

            // Managed is written only for managed consent; the unmanaged row leaves the value
            // absent.
            Assert.Equal(managed ? "True" : null, Policy("Managed"));
            Assert.Equal("Smart Health Installer", Policy("ConsentSource"));
            foreach (ConsentFlagEnum flag in flags)
            {
                // AllowTPEntitlements is stored under a different value name and as True rather
                // than Accepted, so it is checked separately.
                if (flag == ConsentFlagEnum.AllowTPEntitlements)
                {
                    Assert.Equal("True", Policy("AllowTechpulseEntitlementChecks"));
                }
                else
                {
                    Assert.Equal("Accepted", Policy(flag.ToString()));
                    Assert.True(ConsentManager.IsConsentFlagSet(flag));
                }
            }
        }

        [Fact]
        public void SetConsentRefusesAnEmptyList()
        {
            // The empty list throws before anything reaches the registry, as the missing Managed
            // value confirms.
            Assert.Throws<SetConsentException>(() => ConsentManager.SetConsent(new List<ConsentFlagEnum>(), true));
            Assert.Null(Policy("Managed"));
        }

        [Fact]
        public void ConsumerConsentIsTheSupportFlag()
        {
            Assert.Empty(ConsentManager.GetInstance().GetConsentRecord(SupportedPlatformTypes.Consumer));
            ConsentManager.SetConsent(new List<ConsentFlagEnum> { ConsentFlagEnum.AllowSupport });
            Assert.Equal(new[] { "Support" }, Record(SupportedPlatformTypes.Consumer));
        }

        [Fact]
        public void SubscriptionConsentIsTheSubscriptionFeatureByte()
        {
            // Both record checks start from an empty record, so the entry that appears afterwards
            // comes only from the step in between.
            Assert.Empty(ConsentManager.GetInstance().GetConsentRecord(SupportedPlatformTypes.Subscription));
            // Changing only the device's feature byte turns the empty subscription record into one
            // entry.
            TestDevice.Use(featureByte: "3Xr647676J.Gf");
            Assert.Equal(new[] { "HPOne" }, Record(SupportedPlatformTypes.Subscription));
        }

        [Fact]
        public void CommercialConsentCollectsEntitlementChecksAndCpin()
        {
            ConsentManager.SetConsent(new List<ConsentFlagEnum> { ConsentFlagEnum.AllowTPEntitlements });
            // CpinSupport on its own does not add CPIN; the record gains it only after the
            // enrollment file supplies a PIN.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + ConsentKey, "CpinSupport", "True");
            Assert.Equal(new[] { "AllowTpEntitlementChecks" }, Record(SupportedPlatformTypes.Commercial));

            File.WriteAllText(EnrollmentManager.EnrollmentConfigFilePath, "{\"enroll_config\":{\"pin\":\"123456\"}}");
            Assert.Equal(new[] { "AllowTpEntitlementChecks", "CPIN" }, Record(SupportedPlatformTypes.Commercial));
        }

        [Fact]
        public void UndefinedPlatformHasNoDeterminers()
        {
            // Asking for Undefined's record throws instead of returning an empty list.
            Assert.Throws<ArgumentException>(() => ConsentManager.GetInstance().GetConsentRecord(SupportedPlatformTypes.Undefined));
        }

        /// <summary>
        /// Each row gives product, build ID, born-on date, expected model and the name of the
        /// matching rule. The fourth row differs from the last only in the build ID starting with
        /// 23 instead of 21, and that alone selects BuildIdNPIYear. The last row matches no rule,
        /// so it gets the old model and an empty rule name.
        /// </summary>
        [Theory]
        [InlineData("870D", "21WWSTANDIN#SABD#DABD", "2021.03.15", ConsentModel.OldConsentModel, "Old consent model devices")]
        [InlineData("85F3", "21WWSTANDIN#SABD#DA1Y", "2023.01.15", ConsentModel.NewConsentModel, "Latam devices")]
        [InlineData("8ABC", "21WWSTANDIN#SABD#DABD", "2021.03.15", ConsentModel.NewConsentModel, "New generation devices")]
        [InlineData("0000", "23WWSTANDIN#SABD#DABD", "2021.03.15", ConsentModel.NewConsentModel, "BuildIdNPIYear")]
        [InlineData("0000", "21WWSTANDIN#SABD#DABD", "2021.03.15", ConsentModel.OldConsentModel, "")]
        public void RuleEngineChoosesTheModelOfTheFirstRuleThatApplies(string product, string buildId, string bornOn, ConsentModel model, string rule)
        {
            TestDevice.Use(product: product, buildId: buildId, bornOn: bornOn);
            var engine = new ConsentRuleEngine(localDataOnly: true);

            Assert.Equal(model, engine.DetermineConsentModelForDevice());
            Assert.Equal(model, engine.LastDeterminedConsentMode);
            Assert.Equal(rule, engine.LastDeterminedRuleName);
            // The chosen model is also written to the policy key as the enum name under
            // ConsentRule.
            Assert.Equal(model.ToString(), Policy("ConsentRule"));
        }
    }
}

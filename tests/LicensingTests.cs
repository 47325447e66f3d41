/*
 * Runs a licensing first start for the TestAnything product: clearing its data puts the computer
 * back into a 20-day trial, the registration id passes its own check, a wrong unlock code is
 * refused, and the trial persists for the next provider.
 */
using EVDANO.Licensing;
using Xunit;

namespace EVDANO.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void AComputerWithoutLicenceDataStartsATrialAndRefusesAWrongUnlockCode()
        {
            // Cleared first, so the outcome does not depend on earlier runs.
            new NELicenseProvider(NELicenseProvider.SoftwareEnum.TestAnything).ClearLicenceDataFromComputer();

            NELicenseProvider oProvider = new NELicenseProvider(NELicenseProvider.SoftwareEnum.TestAnything);
            Assert.Equal(NELicenseProvider.TrialStatusEnum.Trial, oProvider.TrialStatus);
            Assert.Equal(20, oProvider.GetDaysRemaining());
            string sRegID = oProvider.GetRegID();
            Assert.True(oProvider.CheckRegistriernummer(sRegID));
            Assert.Equal(NELicenseProvider.RegisterStatusEnum.Invalid, oProvider.Register("abcd.efgh.ijkl", sRegID, "tests"));

            // the trial written above is read back by the next start
            Assert.Equal(NELicenseProvider.TrialStatusEnum.Trial, new NELicenseProvider(NELicenseProvider.SoftwareEnum.TestAnything).TrialStatus);
        }
    }
}

/*
 * Tests that the view model holds scan time to 0.1–10 seconds and power to its allowed bounds,
 * notifying both the setting and worstCaseOffTime, and that the model's off time follows its
 * duty-cycle rule.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace M2RfidWedge.Tests
{
    public class ScanSettingsTests
    {
        [Fact]
        public void ScanTimeAndPower_AreClampedToTheirRanges_AndThePageIsTold()
        {
            RfidViewModel vm = new RfidViewModel();
            List<string> changed = new List<string>();
            // Records every property name the view model reports, so the page's notifications can
            // be checked.
            vm.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            vm.scanTimeSeconds = 20;
            Assert.Equal(10.0, vm.scanTimeSeconds);
            vm.scanTimeSeconds = 0;
            Assert.Equal(0.1, vm.scanTimeSeconds);
            // Distinct folds the repeat notices from both assignments into one list, in the order
            // first seen.
            Assert.Equal(new[] { "scanTimeSeconds", "worstCaseOffTime" }, changed.Distinct());

            changed.Clear();
            // One step past each bound checks clamping at both ends.
            vm.powerLevel = vm.maxPowerLevelAllowed + 1;
            Assert.Equal(vm.maxPowerLevelAllowed, vm.powerLevel);
            vm.powerLevel = vm.minPowerLevelAllowed - 1;
            Assert.Equal(vm.minPowerLevelAllowed, vm.powerLevel);
            Assert.Equal(new[] { "powerLevel", "worstCaseOffTime" }, changed.Distinct());
        }

        // Zero at the continuous-duty limit; above it, the scan's energy at the limit less the scan time.
        [Theory]
        [InlineData(2700, 0.0)]
        [InlineData(3000, 1.99)]
        public void WorstCaseOffTime_FollowsTheDutyCycleRule(int power, double offTime)
        {
            RfidModel model = new RfidModel();
            // Fixing the limit and scan time makes the expected off times independent of defaults.
            model.maxPowerAt100DutyCycle = 2700;
            model.scanTimeSeconds = 2.0;
            model.powerLevel = power;

            Assert.Equal(offTime, model.worstCaseOffTime, 2);
        }
    }
}

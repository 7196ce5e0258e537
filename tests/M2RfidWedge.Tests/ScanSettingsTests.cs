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
            vm.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            vm.scanTimeSeconds = 20;
            Assert.Equal(10.0, vm.scanTimeSeconds);
            vm.scanTimeSeconds = 0;
            Assert.Equal(0.1, vm.scanTimeSeconds);
            Assert.Equal(new[] { "scanTimeSeconds", "worstCaseOffTime" }, changed.Distinct());

            changed.Clear();
            vm.powerLevel = vm.maxPowerLevelAllowed + 1;
            Assert.Equal(vm.maxPowerLevelAllowed, vm.powerLevel);
            vm.powerLevel = vm.minPowerLevelAllowed - 1;
            Assert.Equal(vm.minPowerLevelAllowed, vm.powerLevel);
            Assert.Equal(new[] { "powerLevel", "worstCaseOffTime" }, changed.Distinct());
        }

        [Fact]
        public void WorstCaseOffTime_IsZeroAtTheContinuousDutyPower()
        {
            RfidModel model = new RfidModel();
            model.maxPowerAt100DutyCycle = 2700;
            model.scanTimeSeconds = 2.0;
            model.powerLevel = 2700;

            Assert.Equal(0.0, model.worstCaseOffTime);
        }

        [Fact]
        public void WorstCaseOffTime_AboveTheContinuousDutyPower_FollowsTheEnergyOfTheScan()
        {
            RfidModel model = new RfidModel();
            model.maxPowerAt100DutyCycle = 2700;
            model.scanTimeSeconds = 2.0;
            model.powerLevel = 3000;

            Assert.Equal(1.99, model.worstCaseOffTime, 2);
        }
    }
}

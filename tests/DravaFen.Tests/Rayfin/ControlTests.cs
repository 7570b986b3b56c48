using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DravaFen.Features.Rayfin;
using DravaFen.Tests.FenreRia;

namespace DravaFen.Tests.Rayfin
{
    [Collection("Rayfin camera")]
    public class ControlTests
    {
        [Fact]
        public async Task White_balance_follows_the_camera_mode_and_sends_the_chosen_preset()
        {
            using var camera = new FakeCamera();
            var whiteBalance = new WhiteBalanceVM(camera.Rest, new InlineDispatcher());

            await whiteBalance.ApplyStateAsync(new RayfinState(new Dictionary<string, string> { ["whitebalance.WhiteBalanceMode"] = "shallowWater", ["whitebalance.Presets"] = "Reef,Manual" }), initial: true);
            Assert.Equal("Shallow Water", whiteBalance.SelectedWB);
            Assert.False(whiteBalance.IsAuto);
            Assert.Single(whiteBalance.WhiteBalancePresets, "Reef");

            await whiteBalance.ApplyStateAsync(new RayfinState(new Dictionary<string, string> { ["whitebalance.WhiteBalanceMode"] = "auto" }));
            Assert.True(whiteBalance.IsAuto);
            Assert.Equal("Manual", whiteBalance.SelectedWB);

            await whiteBalance.SetWhiteBalancePresetsAsync("Reef");
            Assert.Equal(new[] { "/whitebalance/custom", "/whitebalance/mode/Reef", "/state/partial" }, camera.Requests.ToArray());
        }

        [Fact]
        public async Task Aux_port_state_selects_the_device_and_brings_the_laser_state()
        {
            using var camera = new FakeCamera();
            camera.Replies["/state/partial"] = "{\"auxinput.AuxDevice1\":\"Laser\",\"laser.IsOn\":\"True\",\"laser.IsInverted\":\"False\"}";
            var laser = new LaserSettingsVM(camera.Rest, new InlineDispatcher());
            var aux = new AuxDevicesVM(camera.Rest, 1, laser);

            await aux.GetStateAsync();

            Assert.Equal("Laser", aux.SelectedDevice.Name);
            Assert.Equal("115200", aux.SelectedDevice.BaudRate);
            Assert.Equal("RS485", aux.SelectedDevice.SerialStandard);
            Assert.True(laser.LaserIsOn);

            // The camera refuses: the selection stays.
            camera.Replies.TryRemove("/state/partial", out _);
            await aux.GetStateAsync();
            Assert.Equal("Laser", aux.SelectedDevice.Name);
        }

        [Fact]
        public async Task Laser_switches_by_request_unless_inverted_then_it_flips()
        {
            using var camera = new FakeCamera();
            camera.Replies["/laser/ison"] = "true";
            var laser = new LaserSettingsVM(camera.Rest, new InlineDispatcher());

            laser.ToggleLaserCmd.Execute(true);
            await Wait.Until(() => laser.LaserIsOn);
            Assert.Contains("/laser/on", camera.Requests);

            laser.IsInverted = true;
            laser.ToggleLaserCmd.Execute(true);
            await Wait.Until(() => camera.Requests.Contains("/laser/off"));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace FenriRix.Tests {
    /// <summary>
    /// Each test drives Teldenex as a caller does, with the stand-in in stubs/ as the HID stack and
    /// the generator. The stand-in is one per process, so these tests run one at a time, and each
    /// ends by unplugging it, which also ends the reads that closed handles leave waiting.
    /// </summary>
    public class TeldenexTests : IDisposable {
        const string Generator = "041f:1201";

        [DllImport("libhidstub.so")]
        static extern void HidStub_Unplug();

        public void Dispose() {
            HidStub_Unplug();
        }

        static Teldenex Connect(string devices = Generator) {
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICES", devices);
            Teldenex teldenex = new Teldenex();
            teldenex.Connect();
            return teldenex;
        }

        /// <summary>
        /// Status reports arrive on the read thread, so the state is watched until it shows them.
        /// </summary>
        static void WaitFor(Func<bool> shown) {
            Assert.True(SpinWait.SpinUntil(shown, 2000));
        }

        [Fact]
        public void ConnectReadsCalibrationAndUserSettings() {
            using (Teldenex teldenex = Connect()) {
                teldenex.SetDwellTime(25);
                teldenex.SetStartFrequency(12000);
                teldenex.SetEndFrequency(13000);
                teldenex.SetFrequencyStep(50);
                teldenex.SetFrequency(12500);
                teldenex.SetRFOn(true);
                teldenex.SetIntOsc(false);
            }
            using (Teldenex teldenex = Connect()) {
                TeldenexState state = teldenex.TeldenexState;
                Assert.True(state.HaveDevice);
                Assert.Equal(0x1201, state.DeviceType);
                Assert.Equal("LSG-402", state.RFDevParameters.CalmelinModel);
                Assert.Equal("40213", state.RFDevParameters.CalmelinSerialNumber);
                Assert.Equal(7, state.RFDevParameters.MaxPowerLevel);
                Assert.Equal(250, state.RFDevParameters.MinimumFrequency);
                Assert.Equal(44000, state.RFDevParameters.MaximumFrequency);
                Assert.Equal(new[] { 25, 12000, 13000, 50, 12500 },
                    new[] { state.DwellTime, state.SweepStart, state.SweepEnd, state.FrequencyStep, state.Frequency });
                Assert.True(state.RF_On);
                Assert.False(state.Use_Internal_Reference);
            }
        }

        [Theory]
        [InlineData("041f:1202", "LSG-152")]
        [InlineData("041f:1203", "LSG-251")]
        [InlineData("041f:1204", "LSG-602")]
        [InlineData("041f:1205", "LSG-222")]
        [InlineData("041f:1206", "LSG-121")]
        [InlineData("041f:1209", "LSG-451")]
        [InlineData("041f:120a", "LSG-262")]
        public void ConnectTakesEveryKnownProduct(string device, string model) {
            using (Teldenex teldenex = Connect(device)) {
                Assert.True(teldenex.TeldenexState.HaveDevice);
                Assert.Equal(model, teldenex.TeldenexState.RFDevParameters.CalmelinModel);
                Assert.Equal("40213", teldenex.TeldenexState.RFDevParameters.CalmelinSerialNumber);
            }
        }

        [Fact]
        public void ConnectSkipsOtherVendorsAndProducts() {
            using (Teldenex teldenex = Connect("1234:1201,041f:1207,041f:1205")) {
                Assert.True(teldenex.TeldenexState.HaveDevice);
                Assert.Equal(0x1205, teldenex.TeldenexState.DeviceType);
            }
        }

        [Fact]
        public void ConnectWithNoGeneratorRaisesChanged() {
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICES", "");
            using (Teldenex teldenex = new Teldenex()) {
                List<bool> raised = new List<bool>();
                teldenex.OnTeldenexChanged += (sender, args) => raised.Add(args.TeldenexState.HaveDevice);
                teldenex.Connect();
                Assert.False(teldenex.TeldenexState.HaveDevice);
                Assert.Equal(new[] { false }, raised);
            }
        }

        [Fact]
        public void FrequencyIsSetAndReadBack() {
            using (Teldenex teldenex = Connect()) {
                // Every byte is one that a terminal would take as a control character.
                teldenex.SetFrequency(0x13110D0A);
                teldenex.GetFrequency();
                Assert.Equal(0x13110D0A, teldenex.TeldenexState.Frequency);
            }
        }

        [Fact]
        public void SweepParametersAreSetAndReadBack() {
            using (Teldenex teldenex = Connect()) {
                teldenex.SetStartFrequency(3000);
                teldenex.SetEndFrequency(-4000);
                teldenex.SetFrequencyStep(10);
                teldenex.SetDwellTime(70000);
                teldenex.GetStartFrequency();
                teldenex.GetEndFrequency();
                teldenex.GetFrequencyStep();
                teldenex.GetDwellTime();
                TeldenexState state = teldenex.TeldenexState;
                Assert.Equal(new[] { 3000, -4000, 10, 70000 },
                    new[] { state.SweepStart, state.SweepEnd, state.FrequencyStep, state.DwellTime });
            }
        }

        [Fact]
        public void SweepRunsAndStopsAsStatusShows() {
            using (Teldenex teldenex = Connect()) {
                TeldenexState state = teldenex.TeldenexState;
                teldenex.SetSweepMode(true);
                teldenex.SetSweepDirection(false);
                teldenex.StartSweep(true);
                WaitFor(() => state.SweepActive && state.SweepRepeat && !state.SweepDirection);
                teldenex.SetSweepMode(false);
                teldenex.SetSweepDirection(true);
                teldenex.StartSweep(true);
                WaitFor(() => state.SweepActive && !state.SweepRepeat && state.SweepDirection);
                teldenex.StartSweep(false);
                WaitFor(() => !state.SweepActive);
            }
        }

        [Fact]
        public void RFOnIsSetAndReadBack() {
            using (Teldenex teldenex = Connect()) {
                teldenex.SetRFOn(true);
                teldenex.TeldenexState.RF_On = false;
                teldenex.GetRF_On();
                Assert.True(teldenex.TeldenexState.RF_On);
                teldenex.SetRFOn(false);
                teldenex.TeldenexState.RF_On = true;
                teldenex.GetRF_On();
                Assert.False(teldenex.TeldenexState.RF_On);
            }
        }

        [Fact]
        public void ReferenceIsSetAndReadBack() {
            using (Teldenex teldenex = Connect()) {
                teldenex.SetIntOsc(false);
                teldenex.TeldenexState.Use_Internal_Reference = true;
                teldenex.GetIntOsc();
                Assert.False(teldenex.TeldenexState.Use_Internal_Reference);
                teldenex.SetIntOsc(true);
                teldenex.TeldenexState.Use_Internal_Reference = false;
                teldenex.GetIntOsc();
                Assert.True(teldenex.TeldenexState.Use_Internal_Reference);
            }
        }

        [Fact]
        public void PowerLevelAndAttenuatorReachTheDevice() {
            using (Teldenex teldenex = Connect()) {
                TeldenexState state = teldenex.TeldenexState;
                teldenex.SaveSettings();
                WaitFor(() => !state.ParamsChanged);
                teldenex.SetAttenuator(9);
                Assert.Equal(9, state.Attenuator);
                WaitFor(() => state.ParamsChanged);
                teldenex.SetPowerLevel(3);
                WaitFor(() => state.PowerLevel == 3);
            }
        }

        [Fact]
        public void SavedSettingsOutliveUnplugging() {
            using (Teldenex teldenex = Connect()) {
                TeldenexState state = teldenex.TeldenexState;
                teldenex.SetFrequency(21000);
                WaitFor(() => state.ParamsChanged);
                teldenex.SaveSettings();
                WaitFor(() => !state.ParamsChanged);
                teldenex.SetFrequency(22000);
                WaitFor(() => state.ParamsChanged && state.Frequency == 22000);
                HidStub_Unplug();
            }
            using (Teldenex teldenex = Connect())
                Assert.Equal(21000, teldenex.TeldenexState.Frequency);
        }

        [Fact]
        public void CalibrationIsAskedAgain() {
            using (Teldenex teldenex = Connect()) {
                TeldenexState state = teldenex.TeldenexState;
                state.RFDevParameters = new RFDeviceParameters();
                teldenex.ReadCalmelinModel();
                teldenex.GetMaxPwr();
                teldenex.GetMaxFreq();
                teldenex.GetMinFreq();
                Assert.Equal("40213", state.RFDevParameters.CalmelinSerialNumber);
                Assert.Equal(7, state.RFDevParameters.MaxPowerLevel);
                Assert.Equal(44000, state.RFDevParameters.MaximumFrequency);
                Assert.Equal(250, state.RFDevParameters.MinimumFrequency);
            }
        }

        [Fact]
        public void StatusReportsUpdateStateAndRaiseChanged() {
            using (Teldenex teldenex = Connect()) {
                List<TeldenexState> raised = new List<TeldenexState>();
                teldenex.OnTeldenexChanged += (sender, args) => raised.Add(args.TeldenexState);
                TeldenexState state = teldenex.TeldenexState;
                teldenex.SetRFOn(true);
                WaitFor(() => raised.Count == 1);
                state.RF_On = false;
                teldenex.SetFrequency(15000);
                WaitFor(() => raised.Count == 2);
                Assert.Same(state, raised[1]);
                Assert.Equal(15000, state.Frequency);
                Assert.True(state.PLL_Locked);
                Assert.True(state.ParamsChanged);
                Assert.True(state.RF_On);
                Assert.Equal(5, state.PowerLevel);
            }
        }

        [Fact]
        public void UnpluggingDropsTheDevice() {
            using (Teldenex teldenex = Connect()) {
                List<bool> raised = new List<bool>();
                teldenex.OnTeldenexChanged += (sender, args) => raised.Add(args.TeldenexState.HaveDevice);
                HidStub_Unplug();
                WaitFor(() => raised.Count == 1);
                Assert.False(raised[0]);
                Assert.False(teldenex.TeldenexState.HaveDevice);
                teldenex.SetFrequency(1);
            }
        }

        [Fact]
        public void SetCallsAfterDisconnectSendNothing() {
            using (Teldenex teldenex = Connect()) {
                teldenex.SetFrequency(16000);
                teldenex.Disconnect();
                teldenex.SetFrequency(17000);
                teldenex.StartSweep(true);
            }
            Teldenex disposed = Connect();
            disposed.Dispose();
            disposed.SetFrequency(18000);
            disposed.SaveSettings();
            using (Teldenex teldenex = Connect())
                Assert.Equal(16000, teldenex.TeldenexState.Frequency);
        }
    }
}

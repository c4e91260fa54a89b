using System;
using System.Threading;
using FenriRix;

namespace FenriRix.Example {
    /// <summary>
    /// A caller's part: connects, prints what the generator reports, sets it up, runs a sweep and
    /// prints the status that comes back.
    /// </summary>
    class Program {
        static void Main() {
            using (Teldenex teldenex = new Teldenex()) {
                teldenex.OnTeldenexChanged += (sender, args) => {
                    TeldenexState state = args.TeldenexState;
                    Console.WriteLine("status: device {0}, frequency {1}, PLL locked {2}, RF on {3}, sweep active {4} repeat {5} up {6}, params changed {7}, power {8}",
                        state.HaveDevice, state.Frequency, state.PLL_Locked, state.RF_On, state.SweepActive,
                        state.SweepRepeat, state.SweepDirection, state.ParamsChanged, state.PowerLevel);
                };
                teldenex.Connect();
                TeldenexState found = teldenex.TeldenexState;
                if (!found.HaveDevice)
                    return;
                RFDeviceParameters device = found.RFDevParameters;
                Console.WriteLine("model {0} (product 0x{1:X4}), serial {2}, max power {3}, frequency {4} to {5}",
                    device.CalmelinModel, found.DeviceType, device.CalmelinSerialNumber, device.MaxPowerLevel,
                    device.MinimumFrequency, device.MaximumFrequency);
                teldenex.SetFrequency(24000);
                teldenex.SetPowerLevel(4);
                teldenex.SetRFOn(true);
                teldenex.SetStartFrequency(23000);
                teldenex.SetEndFrequency(25000);
                teldenex.SetFrequencyStep(100);
                teldenex.SetDwellTime(50);
                teldenex.SetSweepMode(true);
                teldenex.SetSweepDirection(true);
                teldenex.StartSweep(true);
                Thread.Sleep(200);
                teldenex.StartSweep(false);
                Thread.Sleep(200);
                teldenex.Disconnect();
            }
        }
    }
}

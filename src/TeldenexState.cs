/*
 * Mutable device state that Teldenex updates in place. The fields ending in Out are host-side
 * sweep choices that StartSweep sends, while SweepDirection and SweepRepeat come from Status
 * reports.
 */
namespace FenriRix {
    public class TeldenexState {
        public bool HaveDevice;
        public int DeviceType;
        public bool PLL_Locked;
        public int Frequency;
        public int PowerLevel;
        public int DwellTime;
        public int SweepStart;
        public int SweepEnd;
        public int FrequencyStep;
        public bool SweepDirection;
        public bool SweepRepeat;
        public bool SweepDirectionOut;
        public bool SweepRepeatOut;
        public bool RF_On;
        public bool Use_Internal_Reference;
        public byte Attenuator;
        public bool SweepActive;
        public bool ParamsChanged;
        /// <summary>
        /// Because this is a struct field rather than a property, Teldenex can assign its members
        /// in place.
        /// </summary>
        public RFDeviceParameters RFDevParameters;
    }

}

/*
 * Drives a USB HID device that has frequency, power and sweep settings, using fixed 9-byte
 * reports. Connect walks the HID device interfaces and opens the first one whose vendor and
 * product IDs match. It wraps that handle in an asynchronous FileStream and starts a read loop, in
 * which OnReadData re-arms the next read and ParseInput decodes each incoming report into the
 * shared TeldenexState. Set* methods build a command in mBuff and write it without waiting for a
 * reply. Get* methods write a request, then block on mReadDone until ParseInput signals that the
 * matching reply was stored or 2.5 seconds pass. mEnableCalmelinEvents keeps OnTeldenexChanged
 * quiet while Connect fills in the state.
 */
using System;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FenriRix {
    /// <summary>
    /// Per-model limits and identity held inside TeldenexState. ReadCalibration fills them with
    /// per-product defaults, then overwrites MaxPowerLevel, MaximumFrequency, MinimumFrequency and
    /// the serial number with values the device reports; MinFrequencyStep and CalmelinModel come
    /// only from the defaults.
    /// </summary>
    public struct RFDeviceParameters {
        public int MinimumFrequency;
        public int MaximumFrequency;
        public int MinFrequencyStep;
        public byte MaxPowerLevel;
        /// <summary>
        /// Set from the four-byte payload of a SerNum reply, written as decimal text; it stays null
        /// until such a reply arrives.
        /// </summary>
        public string CalmelinSerialNumber;
        public string CalmelinModel;

    };

    public class Teldenex : IDisposable {
        /// <summary>
        /// Codes found in byte 1 of an incoming report, which ParseInput switches on. Get* methods
        /// send these same values in byte 1 as their request, and ParseInput expects the reply to
        /// carry that code.
        /// </summary>
        public enum InputReport : byte {
            Frequency = 0x04,
            FDwell = 0x05,
            FStart = 0x06,
            FStop = 0x07,
            FStep = 0x08,
            Sweep = 0x09,
            RFMute = 0x0A, //10
            SavePar = 0x0C, //12
            Defaults = 0x0D, //13
            Status = 0x0E, //14
            MaxPwr = 0x1B, //27
            MinFreq = 0x20, //32
            MaxFreq = 0x21, //33
            SerNum = 0x1F, //31
            IntOsc = 0x23, //35
        };

        /// <summary>
        /// Connect accepts only devices with this vendor ID and one of the product IDs below. The
        /// matching product ID is stored as DeviceType and selects the default limits in
        /// ReadCalibration.
        /// </summary>
        const int VID = 0x041F;	//1055;
        const int PID1 = 0x1201;	//4609;
        const int PID2 = 0x1202;	//4610;
        const int PID3 = 0x1203;	//4611;
        const int PID4 = 0x1204;	//4612;
        const int PID5 = 0x1205;	//4613;
        const int PID6 = 0x1206;	//4614;
        const int PID9 = 0x1209;	//4617;
        const int PID10 = 0x120A;	//4618;

        /// <summary>
        /// SetupDiGetClassDevs flag that asks for device interfaces of the given class GUID.
        /// </summary>
        const uint DIGCF_DEVICEINTERFACE = 0x10;

        /// <summary>
        /// OR'd into the command byte (byte 1) of an outgoing report to mark a set command, while
        /// get requests leave the bit clear. For example, CALMELIN_SET | CALMELIN_FREQUENCY gives
        /// 0x84, while a frequency query sends 0x04.
        /// </summary>
        const byte CALMELIN_SET = 0x80;
        const byte CALMELIN_GET = 0x00;
        const byte CALMELIN_FREQUENCY = 0x04;	// 4
        const byte CALMELIN_FDWELL = 0x05;		// 5
        const byte CALMELIN_FSTART = 0x06;		// 6
        const byte CALMELIN_FSTOP = 0x07;		// 7
        const byte CALMELIN_FSTEP = 0x08;		// 8
        const byte CALMELIN_SWEEP = 0x09;		// 9
        const byte CALMELIN_RFMUTE = 0x0A;		// 10
        const byte CALMELIN_ATTEN = 0x0B;		// 11
        const byte CALMELIN_SAVEPAR = 0x0C;		// 12
        /// <summary>
        /// Differs from InputReport.Defaults, which is 0x0D, the same value as CALMELIN_PWR here.
        /// </summary>
        const byte CALMELIN_DEFAULTS = 0x0F;		// 15
        const byte CALMELIN_PWR = 0x0D;		// 13
        const byte CALMELIN_INTOSC = 0x23;		// 35
        const byte CALMELIN_SAVECAL = 0x1D;          // 29
        const byte CALMELIN_SAVESERNUM = 0x1E;          // 30
        const byte CALMELIN_SETSERNUM = 0x1F;          // 31
        const byte CALMELIN_SETCAL = 0x1A;          // 26
        const byte CALMELIN_CALPWR = 0x1B;          // 27

        const byte CALMELIN_MINFREQUENCY = 0x20;          // 32
        const byte CALMELIN_MAXFREQUENCY = 0x21;          // 33

        /// <summary>
        /// Outgoing reports are 9 bytes. Byte 0 is the report ID (left at 0), byte 1 is the
        /// command, byte 2 is the payload length, and the payload starts at byte 3, with 32-bit
        /// values little-endian in bytes 3 to 6. Replies are read at the same payload offsets.
        /// </summary>
        const int REPORT_LENGTH = 9;

        /// <summary>
        /// Event handler which indicates when the status of the Teldenex device has changed
        /// </summary>
        public event TeldenexChangedEventHandler OnTeldenexChanged;

        /// <summary>
        /// Connect reassigns this for each interface it tries and closes it when the IDs don't
        /// match, so after a successful match it is the handle that mStream wraps.
        /// </summary>
        private SafeFileHandle mHandle;
        private FileStream mStream;

        /// <summary>
        /// Outgoing report buffer shared by every command method. Each one calls ClearReport first
        /// so that no bytes from the previous command carry into the next.
        /// </summary>
        private byte[] mBuff = new byte[REPORT_LENGTH];
        private InputReport mReportType;
        /// <summary>
        /// One state object, updated in place by ParseInput and the Set* methods. The same instance
        /// is returned by the TeldenexState property and passed in every OnTeldenexChanged event.
        /// </summary>
        private TeldenexState mTeldenexState = new TeldenexState();
        /// <summary>
        /// While false, replies still update the state, but OnReadData raises no event for them, so
        /// the startup queries don't fire one event per reply. The device-lost and no-device events
        /// are raised regardless of this flag.
        /// </summary>
        private bool mEnableCalmelinEvents = false;

        /// <summary>
        /// ParseInput signals this after storing a reply to a query, and a Get* method waits on it
        /// after writing its request. As an AutoResetEvent, each Set releases one wait and then
        /// resets.
        /// </summary>
        private AutoResetEvent mReadDone = new AutoResetEvent(false);
        /// <summary>
        /// Gates WriteReport: while false, commands are dropped without being written. Disconnect
        /// clears it, and so does a read that fails with IOException.
        /// </summary>
        private bool mFoundDevice = false;

        public Teldenex() { }

        public void Connect() {
            Guid HidGuid;
            uint memberIndex = 0;
            bool found = false;

            // The HID class GUID selects which interfaces SetupDiGetClassDevs and
            // SetupDiEnumDeviceInterfaces return.
            HIDImports.HidD_GetHidGuid(out HidGuid);

            // Get a handle to all devices exposed by driver
            IntPtr deviceInfoSet = HIDImports.SetupDiGetClassDevs(ref HidGuid, null, IntPtr.Zero, DIGCF_DEVICEINTERFACE);
            HIDImports.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new HIDImports.SP_DEVICE_INTERFACE_DATA();
            // SetupAPI checks cbSize against the structure's own size and rejects the call if they
            // differ.
            deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);
            // The list is destroyed even when an exception leaves the loop.
            try {
                // The loop ends when SetupDiEnumDeviceInterfaces returns false, which happens once
                // memberIndex passes the last interface.
                for (; HIDImports.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref HidGuid, memberIndex, ref deviceInterfaceData); memberIndex++) {
                    // call at least once to get size
                    HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA deviceDetailData = new HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA();
                    uint requiredSize = 0;
                    // With a null buffer and zero size, this call only reports the needed size in
                    // requiredSize; its return value is ignored.
                    HIDImports.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterfaceData, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);

                    // SetupDiGetDeviceInterfaceDetail checks cbSize against the fixed header size
                    // of the detail structure, and that size differs between 32-bit and 64-bit
                    // processes.
                    deviceDetailData.cbSize = (uint)(IntPtr.Size == 8 ? 8 : 5);
                    if (HIDImports.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterfaceData, ref deviceDetailData, requiredSize, out requiredSize, IntPtr.Zero)) {
                        // Opened with no sharing and with the overlapped flag. The overlapped mode
                        // is what lets the FileStream below be created with isAsync true and use
                        // BeginRead.
                        mHandle = HIDImports.CreateFile(deviceDetailData.DevicePath, System.IO.FileAccess.ReadWrite, FileShare.None, IntPtr.Zero, FileMode.Open, HIDImports.EFileAttributes.Overlapped, IntPtr.Zero);
                        if (!mHandle.IsInvalid) {
                            HIDImports.HIDD_ATTRIBUTES attributes = new HIDImports.HIDD_ATTRIBUTES();
                            attributes.Size = Marshal.SizeOf(attributes);
                            // The vendor and product IDs returned for the open handle decide
                            // whether this interface is a supported device.
                            if (HIDImports.HidD_GetAttributes(mHandle.DangerousGetHandle(), ref attributes)) {
                                if ((attributes.VendorID == VID) &&
                                    ((attributes.ProductID == PID1) ||
                                    (attributes.ProductID == PID2) ||
                                    (attributes.ProductID == PID3) ||
                                    (attributes.ProductID == PID4) ||
                                    (attributes.ProductID == PID5) ||
                                    (attributes.ProductID == PID6) ||
                                    (attributes.ProductID == PID9) ||
                                    (attributes.ProductID == PID10))) {
                                    found = true;
                                    mTeldenexState.DeviceType = attributes.ProductID;
                                    mFoundDevice = true;
                                    mStream = new FileStream(mHandle, FileAccess.ReadWrite, REPORT_LENGTH, true);
                                    // The read loop must be running before ReadCalibration and
                                    // ReadUserSettings, because their Get* calls wait for replies
                                    // that only OnReadData delivers.
                                    BeginAsyncRead();
                                    System.Threading.Thread.Sleep(100);
                                    ReadCalibration();
                                    ReadUserSettings();
                                    // Events are enabled only after all startup queries; both read
                                    // helpers also set this flag to true when they exit.
                                    mEnableCalmelinEvents = true;
                                    mTeldenexState.HaveDevice = true;
                                    // Stops at the first match, so when several devices are
                                    // connected only the first one enumerated is used.
                                    break;
                                }
                                else
                                    mHandle.Close();
                            }
                        }
                    } else {
                        // A failure to fetch any interface path aborts the whole scan instead of
                        // skipping that interface.
                        throw new Exception("SetupDiGetDeviceInterfaceDetail failed on index " + memberIndex);
                    }
                }
                // When nothing matched, listeners get one event with HaveDevice false, even though
                // the events flag was never set.
                if (!found) {
                    mFoundDevice = false;
                    mTeldenexState.HaveDevice = false;
                    if (OnTeldenexChanged != null)
                        OnTeldenexChanged(this, new TeldenexChangedEventArgs(mTeldenexState));
                }
            } finally {
                HIDImports.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }

        /// <summary>
        /// Clears mFoundDevice first so that WriteReport stops writing before the stream and handle
        /// close. Neither HaveDevice nor OnTeldenexChanged is touched here.
        /// </summary>
        public void Disconnect() {
            mFoundDevice = false;
            if (mStream != null)
                mStream.Close();
            if (mHandle != null)
                mHandle.Close();
        }

        /// <summary>
        /// Posts one asynchronous read into a fresh buffer, passed as the async state so that
        /// OnReadData parses the exact buffer that was filled. Because each read gets its own
        /// buffer, the next read cannot overwrite a report that is still being parsed. If the
        /// stream can no longer read, nothing is posted and the loop ends.
        /// </summary>
        private void BeginAsyncRead() {
            if (mStream.CanRead) {
                byte[] buff = new byte[REPORT_LENGTH];
                mStream.BeginRead(buff, 0, REPORT_LENGTH, new AsyncCallback(OnReadData), buff);
            }
        }

        /// <summary>
        /// Completes a read and immediately posts the next one, so reports keep arriving while this
        /// one is parsed. It raises OnTeldenexChanged only if ParseInput recognized the report and
        /// events are enabled. It runs on a thread-pool thread, so event handlers run there too.
        /// </summary>
        private void OnReadData(IAsyncResult ar) {
            byte[] buff = (byte[])ar.AsyncState;
            try {
                mStream.EndRead(ar);
                BeginAsyncRead();
                if (ParseInput(buff) && (OnTeldenexChanged != null) && (mEnableCalmelinEvents == true))
                    OnTeldenexChanged(this, new TeldenexChangedEventArgs(mTeldenexState));
            } catch (OperationCanceledException) {
            } catch (IOException) {
                // An I/O failure is treated as the device going away. The loop is not re-armed,
                // writes are disabled, and listeners get HaveDevice false.
                mFoundDevice = false;
                mTeldenexState.HaveDevice = false;
                if (OnTeldenexChanged != null)
                    OnTeldenexChanged(this, new TeldenexChangedEventArgs(mTeldenexState));
            }
        }

        /// <summary>
        /// Decodes one incoming report into mTeldenexState according to the code in byte 1, and
        /// returns whether that code was recognized. Unknown codes change nothing and return false,
        /// so no event fires for them.
        /// </summary>
        private bool ParseInput(byte[] buff) {
            InputReport report = (InputReport)buff[1];

            switch (report) {
                // No Get* method requests Status, so this case does not signal mReadDone and
                // cannot release a waiting query. Bytes 3 to 6 hold the frequency, byte 7 a bit
                // field and byte 8 the power level.
                case InputReport.Status:
                    mTeldenexState.Frequency = ReportToDword(buff);
                    // Byte 7 bits: 128 means PLL locked, 64 means parameters changed, 8 means RF
                    // on, 2 means repeat, and either bit 1 or bit 2 means a sweep is active. For
                    // example, 0x8A (128+8+2) gives PLL locked, RF on, SweepDirection true,
                    // SweepRepeat true, ParamsChanged false and SweepActive true.
                    if ((buff[7] & 128) != 0)
                        mTeldenexState.PLL_Locked = true;
                    else
                        mTeldenexState.PLL_Locked = false;
                    if ((buff[7] & 8) != 0)
                        mTeldenexState.RF_On = true;
                    else
                        mTeldenexState.RF_On = false;
                    // Bit 4 set maps to SweepDirection false, which is the same encoding
                    // StartSweep uses when it adds 0x04 because SweepDirectionOut is false.
                    if ((buff[7] & 4) != 0)
                        mTeldenexState.SweepDirection = false;
                    else
                        mTeldenexState.SweepDirection = true;
                    if ((buff[7] & 2) != 0)
                        mTeldenexState.SweepRepeat = true;
                    else
                        mTeldenexState.SweepRepeat = false;
                    if ((buff[7] & 64) != 0)
                        mTeldenexState.ParamsChanged = true;
                    else
                        mTeldenexState.ParamsChanged = false;
                    if ((buff[7] & 3) != 0)
                        mTeldenexState.SweepActive = true;
                    else
                        mTeldenexState.SweepActive = false;
                    mTeldenexState.PowerLevel = buff[8];

                    break;
                // Each reply to a Get* query stores its payload and signals mReadDone, which
                // releases the query waiting for it.
                case InputReport.Frequency:
                    mTeldenexState.Frequency = ReportToDword(buff);
                    this.mReadDone.Set();
                    break;
                case InputReport.FDwell:
                    mTeldenexState.DwellTime = ReportToDword(buff);
                    this.mReadDone.Set();
                    break;
                case InputReport.FStart:
                    mTeldenexState.SweepStart = ReportToDword(buff);
                    this.mReadDone.Set();
                    break;
                case InputReport.FStop:
                    mTeldenexState.SweepEnd = ReportToDword(buff);
                    this.mReadDone.Set();
                    break;
                case InputReport.FStep:
                    mTeldenexState.FrequencyStep = ReportToDword(buff);
                    this.mReadDone.Set();
                    break;
                case InputReport.RFMute:
                    // This reply carries one payload byte at index 3: zero means RF off, and any
                    // other value means on. The IntOsc reply below uses the same rule.
                    if (buff[3] == 0)
                        mTeldenexState.RF_On = false;
                    else
                        mTeldenexState.RF_On = true;
                    this.mReadDone.Set();
                    break;
                case InputReport.IntOsc:
                    if (buff[3] == 0)
                        mTeldenexState.Use_Internal_Reference = false;
                    else
                        mTeldenexState.Use_Internal_Reference = true;
                    this.mReadDone.Set();
                    break;
                case InputReport.MaxPwr:
                    mTeldenexState.RFDevParameters.MaxPowerLevel = buff[3];
                    this.mReadDone.Set();
                    break;
                case InputReport.MinFreq:
                    mTeldenexState.RFDevParameters.MinimumFrequency = ReportToDword(buff);
                    this.mReadDone.Set();
                    break;
                case InputReport.MaxFreq:
                    mTeldenexState.RFDevParameters.MaximumFrequency = ReportToDword(buff);
                    this.mReadDone.Set();
                    break;
                case InputReport.SerNum:
                    // The 32-bit payload is stored as decimal text. For example, bytes 3 to 6 of
                    // 39 30 00 00 become "12345".
                    mTeldenexState.RFDevParameters.CalmelinSerialNumber = ReportToDword(buff).ToString();
                    this.mReadDone.Set();
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Loads per-product default limits keyed on DeviceType, then asks the device for its
        /// serial number, maximum power, maximum frequency and minimum frequency. Each reply
        /// overwrites the matching default through ParseInput, so a query that gets no reply leaves
        /// the default in place. Unknown product IDs get zero limits and no queries, and events
        /// stay off throughout.
        /// </summary>
        private void ReadCalibration() {
            mEnableCalmelinEvents = false;
            switch (mTeldenexState.DeviceType) {
                case PID1:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 10000;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 40000;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 10;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "LSG-402";
                    System.Threading.Thread.Sleep(100);
                    ReadCalmelinModel();
                    //Need to read twice, since this is the first operation through the Read Report pipeline so the first 
                    //  packet to come back is an old response. After the first time, all feedback from the device should
                    //  match the commands sent in that order.
                    ReadCalmelinModel();
                    // Each Get* call waits for its own reply before the next request is sent, so
                    // these three values are filled one at a time.
                    GetMaxPwr();
                    GetMaxFreq();
                    GetMinFreq();
                    break;
                case PID2:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 2500;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 15000;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 10;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "LSG-152";
                    System.Threading.Thread.Sleep(100);
                    ReadCalmelinModel();
                    //Need to read twice, since this is the first operation through the Read Report pipeline so the first 
                    //  packet to come back is an old response. After the first time, all feedback from the device should
                    //  match the commands sent in that order.
                    ReadCalmelinModel();
                    GetMaxPwr();
                    GetMaxFreq();
                    GetMinFreq();
                    break;
                case PID3:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 500;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 2500;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 10;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "LSG-251";
                    System.Threading.Thread.Sleep(100);
                    ReadCalmelinModel();
                    //Need to read twice, since this is the first operation through the Read Report pipeline so the first 
                    //  packet to come back is an old response. After the first time, all feedback from the device should
                    //  match the commands sent in that order.
                    ReadCalmelinModel();
                    GetMaxPwr();
                    GetMaxFreq();
                    GetMinFreq();
                    break;
                case PID4:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 15000;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 60000;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 10;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "LSG-602";
                    System.Threading.Thread.Sleep(100);
                    ReadCalmelinModel();
                    //Need to read twice, since this is the first operation through the Read Report pipeline so the first 
                    //  packet to come back is an old response. After the first time, all feedback from the device should
                    //  match the commands sent in that order.
                    ReadCalmelinModel();
                    GetMaxPwr();
                    GetMaxFreq();
                    GetMinFreq();
                    break;
                case PID5:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 5000;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 22000;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 10;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "LSG-222";
                    System.Threading.Thread.Sleep(100);
                    ReadCalmelinModel();
                    //Need to read twice, since this is the first operation through the Read Report pipeline so the first 
                    //  packet to come back is an old response. After the first time, all feedback from the device should
                    //  match the commands sent in that order.
                    ReadCalmelinModel();
                    GetMaxPwr();
                    GetMaxFreq();
                    GetMinFreq();
                    break;
                case PID6:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 200;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 1200;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 10;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "LSG-121";
                    System.Threading.Thread.Sleep(100);
                    ReadCalmelinModel();
                    //Need to read twice, since this is the first operation through the Read Report pipeline so the first 
                    //  packet to come back is an old response. After the first time, all feedback from the device should
                    //  match the commands sent in that order.
                    ReadCalmelinModel();
                    GetMaxPwr();
                    GetMaxFreq();
                    GetMinFreq();
                    break;
                case PID9:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 700;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 4500;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 10;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "LSG-451";
                    System.Threading.Thread.Sleep(100);
                    ReadCalmelinModel();
                    //Need to read twice, since this is the first operation through the Read Report pipeline so the first 
                    //  packet to come back is an old response. After the first time, all feedback from the device should
                    //  match the commands sent in that order.
                    ReadCalmelinModel();
                    GetMaxPwr();
                    GetMaxFreq();
                    GetMinFreq();
                    break;
                case PID10:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 600;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 2600;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 10;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "LSG-262";
                    System.Threading.Thread.Sleep(100);
                    ReadCalmelinModel();
                    //Need to read twice, since this is the first operation through the Read Report pipeline so the first 
                    //  packet to come back is an old response. After the first time, all feedback from the device should
                    //  match the commands sent in that order.
                    ReadCalmelinModel();
                    GetMaxPwr();
                    GetMaxFreq();
                    GetMinFreq();
                    break;
                // Taken only when DeviceType holds an ID outside the accepted list; Connect itself
                // stores only accepted IDs.
                default:
                    this.mTeldenexState.RFDevParameters.MinimumFrequency = 0;
                    this.mTeldenexState.RFDevParameters.MaximumFrequency = 0;
                    this.mTeldenexState.RFDevParameters.MinFrequencyStep = 1;
                    this.mTeldenexState.RFDevParameters.MaxPowerLevel = 0;
                    this.mTeldenexState.RFDevParameters.CalmelinModel = "Unknown";
                    break;

            }
            mEnableCalmelinEvents = true;
        }

        /// <summary>
        /// Reads the user-adjustable settings one query at a time, each waiting for its reply. By
        /// the time events are enabled, the state holds the device's dwell time, sweep range and
        /// step, frequency, RF state and reference selection.
        /// </summary>
        private void ReadUserSettings() {
            mEnableCalmelinEvents = false;
            this.GetDwellTime();
            this.GetStartFrequency();
            this.GetEndFrequency();
            this.GetFrequencyStep();
            this.GetFrequency();
            this.GetRF_On();
            this.GetIntOsc();
            mEnableCalmelinEvents = true;
        }

        /// <summary>
        /// Sends a SerNum query. The reply fills CalmelinSerialNumber, not CalmelinModel, which
        /// only ReadCalibration's defaults set.
        /// </summary>
        public void ReadCalmelinModel() {
            ClearReport();
            mBuff[1] = (byte)InputReport.SerNum; // Get model
            WriteReport();
            // Waits up to 2500 ms and ignores the result of WaitOne, so on a timeout the method
            // returns with the state unchanged and no error. Every Get* method below waits the
            // same way.
            mReadDone.WaitOne(2500, false);
        }


        /// <summary>
        /// Encodes the value as a 4-byte little-endian payload, the same layout DwordToReport
        /// produces. For example, 25000 (0x61A8) puts 0x84, 0x04, 0xA8, 0x61, 0x00, 0x00 in bytes 1
        /// to 6. Frequency in the state is not updated here; it changes on the next Status or
        /// Frequency reply.
        /// </summary>
        public void SetFrequency(int frequency) {
            ClearReport();
            mBuff[0] = 0x00;
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_FREQUENCY);
            mBuff[2] = 0x04;
            mBuff[3] = (byte)(frequency & 0xFF);
            mBuff[4] = (byte)((frequency & 0xFF00) >> 8);
            mBuff[5] = (byte)((frequency & 0xFF0000) >> 16);
            mBuff[6] = (byte)((frequency & 0xFF000000) >> 24);
            WriteReport();
        }

        public void GetFrequency() {
            ClearReport();
            mBuff[1] = (byte)InputReport.Frequency; // Get frequency
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }


        public void GetStartFrequency() {
            ClearReport();
            mBuff[1] = (byte)InputReport.FStart; // Get Start frequency
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        public void GetEndFrequency() {
            ClearReport();
            mBuff[1] = (byte)InputReport.FStop; // Get End frequency
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        public void GetDwellTime() {
            ClearReport();
            mBuff[1] = (byte)InputReport.FDwell; // Get Dwell Time
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        public void GetFrequencyStep() {
            ClearReport();
            mBuff[1] = (byte)InputReport.FStep; // Get Frequency Step
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        public void GetRF_On() {
            ClearReport();
            mBuff[1] = (byte)InputReport.RFMute; // Get RF On state
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        public void GetIntOsc() {
            ClearReport();
            mBuff[1] = (byte)InputReport.IntOsc; // Get internal osc state
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        public void GetMaxPwr() {
            ClearReport();
            mBuff[1] = (byte)InputReport.MaxPwr; // Get Max Power Level
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        public void GetMaxFreq() {
            ClearReport();
            mBuff[1] = (byte)InputReport.MaxFreq; // Get Max Frequency
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        public void GetMinFreq() {
            ClearReport();
            mBuff[1] = (byte)InputReport.MinFreq; // Get Min Frequency
            WriteReport();
            mReadDone.WaitOne(2500, false);
        }

        /// <summary>
        /// Set commands neither wait for nor check a reply, and SweepStart stays unchanged until a
        /// later FStart reply updates it.
        /// </summary>
        public void SetStartFrequency(int startfrequency) {
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_FSTART);
            DwordToReport(startfrequency);
            WriteReport();
        }

        public void SetEndFrequency(int endfrequency) {
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_FSTOP);
            DwordToReport(endfrequency);
            WriteReport();
        }

        public void SetFrequencyStep(int frequencystep) {
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_FSTEP);
            DwordToReport(frequencystep);
            WriteReport();
        }

        public void SetDwellTime(int dwelltime) {
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_FDWELL);
            DwordToReport(dwelltime);
            WriteReport();
        }

        /// <summary>
        /// Sends a one-byte payload with length 1 in byte 2. PowerLevel in the state changes only
        /// when a Status report arrives.
        /// </summary>
        public void SetPowerLevel(byte powerlevel) {
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_PWR);
            mBuff[2] = 0x01;
            mBuff[3] = powerlevel;
            WriteReport();
        }

        /// <summary>
        /// The value is stored locally before sending, so Attenuator reflects the request even when
        /// WriteReport drops it; no incoming report ever updates Attenuator.
        /// </summary>
        public void SetAttenuator(byte attenuator) {
            this.mTeldenexState.Attenuator = attenuator;
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_ATTEN);
            mBuff[2] = 0x01;
            mBuff[3] = attenuator;
            WriteReport();
        }

        /// <summary>
        /// Updates RF_On before sending, and a later Status or RFMute reply can overwrite it with
        /// the device's value. Byte 3 is 1 for on and 0 for off.
        /// </summary>
        public void SetRFOn(Boolean on) {
            this.mTeldenexState.RF_On = on;
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_RFMUTE);
            mBuff[2] = 0x01;
            mBuff[3] = on ? (byte)0x01 : (byte)0x00;
            WriteReport();
        }

        /// <summary>
        /// Same pattern as SetRFOn: Use_Internal_Reference is set locally first, and a later IntOsc
        /// reply can replace it.
        /// </summary>
        public void SetIntOsc(Boolean on) {
            this.mTeldenexState.Use_Internal_Reference = on;
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_INTOSC);
            mBuff[2] = 0x01;
            mBuff[3] = on ? (byte)0x01 : (byte)0x00;
            WriteReport();
        }

        /// <summary>
        /// Only records the choice; it takes effect at the next StartSweep(true).
        /// </summary>
        public void SetSweepDirection(Boolean up) {
            mTeldenexState.SweepDirectionOut = up;
        }

        /// <summary>
        /// True makes the next StartSweep(true) send mode 0x02, which a Status report shows as
        /// SweepRepeat; false sends 0x01.
        /// </summary>
        public void SetSweepMode(Boolean mode) {
            mTeldenexState.SweepRepeatOut = mode;
        }

        /// <summary>
        /// Builds the sweep mode byte: 0x01 or 0x02 according to SweepRepeatOut, plus 0x04 when
        /// SweepDirectionOut is false, while 0x00 stops the sweep. For example, repeat on with
        /// direction false sends 0x06.
        /// </summary>
        public void StartSweep(Boolean go) {
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_SWEEP);
            mBuff[2] = 0x01;

            if (go) {
                mBuff[3] = mTeldenexState.SweepRepeatOut ? (byte)0x02 : (byte)0x01;
                if (!mTeldenexState.SweepDirectionOut) {
                    mBuff[3] |= 0x04;
                }

            }
            else {
                mBuff[3] = 0x00;
            }
            WriteReport();
        }

        /// <summary>
        /// Sends the save-parameters command with a fixed three-byte payload; nothing waits for an
        /// acknowledgement.
        /// </summary>
        public void SaveSettings() {
            ClearReport();
            mBuff[1] = (byte)(CALMELIN_SET | CALMELIN_SAVEPAR);
            mBuff[2] = 0x03;
            mBuff[3] = 0x42;    //'B'
            mBuff[4] = 0x55;    //'U'
            mBuff[5] = 0x31;    //'1'
            WriteReport();
        }
        /// <summary>
        /// Zeroing all nine bytes also keeps byte 0, the report ID, at 0 and sets unused payload
        /// bytes to 0.
        /// </summary>
        private void ClearReport() {
            Array.Clear(mBuff, 0, REPORT_LENGTH);
        }

        /// <summary>
        /// Writes a length of 4 and the value little-endian into bytes 3 to 6. Negative values keep
        /// their two's-complement bytes, so -1 gives FF FF FF FF.
        /// </summary>
        private void DwordToReport(int data) {
            mBuff[2] = 0x04;
            mBuff[3] = (byte)(data & 0xFF);
            mBuff[4] = (byte)((data & 0xFF00) >> 8);
            mBuff[5] = (byte)((data & 0xFF0000) >> 16);
            mBuff[6] = (byte)((data & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Inverse of DwordToReport, reading bytes 3 to 6 of a reply: A8 61 00 00 gives 25000, and
        /// a top byte of 0x80 or more yields a negative int.
        /// </summary>
        private int ReportToDword(byte[] buff) {
            int result1 = buff[3];
            result1 &= 0xFF;
            int result2 = buff[4];
            result2 &= 0xFF;
            result2 = result2 << 8;
            int result3 = buff[5];
            result3 &= 0xFF;
            result3 = result3 << 16;
            int result4 = buff[6];
            result4 &= 0xFF;
            result4 = result4 << 24;
            return (result1 | result2 | result3 | result4);
        }

        /// <summary>
        /// Writes the whole 9-byte mBuff and blocks the caller until the write completes. When no
        /// device is connected, the command is discarded silently.
        /// </summary>
        private void WriteReport() {
            if (mFoundDevice == true) {
                mStream.Write(mBuff, 0, REPORT_LENGTH);
                // WriteFile/FileStream.Write is buffered, internally. There is a bug in .Net (<1.0 thru at least 2.0) where
                // closing/flushing doesn't actually flush the buffer(s).
                // http://support.microsoft.com/default.aspx?scid=kb;en-us;812406

                // To workaround, we sleep a bit to give the Framework enough time to really write the data.
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Returns the live state object, not a copy. Callers see later updates from the read
        /// callback, and their own writes to it, such as to DeviceType, affect this class.
        /// </summary>
        public TeldenexState TeldenexState {
            get {
                return mTeldenexState;
            }
        }

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path calls Disconnect. With false nothing happens, since mHandle and
        /// mStream are finalizable on their own.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                Disconnect();
            }
        }

        #endregion
    }
}

/*
 * Connects to the first HID device matching the configured ids whenever the device list changes.
 * It then starts an input receiver, whose reports are decoded by type and raised as typed events.
 * Those events are posted to the SynchronizationContext captured at construction and are not
 * raised without one. Outgoing commands go through SendMessage, which paces them by
 * reportInterval. The status field and inputReportBuffer are written on the receiver thread.
 * initPump polls status, and WaitForReport takes reading over from the event handler for a while.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using HidSharp.Reports;
using HidSharp.Reports.Input;

namespace Dorvera.CommunicationLayer {

    public class DorveraDevice : DorveraDeviceBase, IDorveraDevice {
        public event ConnectedDelegate Connected;
        public event DisConnectedDelegate DisConnected;
        public event DataReceivedDelegate DataReceived;
        public event ReportAvailableDelegate ReportReceived;
        public event ConfigReportAvailableDelegate ConfigReportReceived;
        public event CalibReportAvailableDelegate CalibReportReceived;
        public event TeoaeReportAvailableDelegate TeoaeReportReceived;
        public event DpoaeReportAvailableDelegate DpoaeReportReceived;
        public event AudioReportAvailableDelegate AudioReportReceived;

        public bool IsDeviceConnected { get { return inputReceiver != null && inputReceiver.IsRunning; } }
        /// <summary>
        /// This value also chooses the transport: 1 sends output reports with Write, and larger
        /// values send feature reports.
        /// </summary>
        int reportInterval; // time, in ms, between report communications to device

        private HidSharp.DeviceList connectedDevices;

        private int vid;
        private int pid;
        private int pid2;
        public int status;
        private byte[] inputReportBuffer;
        private HidDeviceInputReceiver inputReceiver;
        private HidSharp.HidStream hidStream;
        private HidSharp.HidDevice device;
        private bool evokeEvents;
        /// <summary>
        /// When the constructor runs without a context, evokeEvents starts false and report events
        /// stay off.
        /// </summary>
        private SynchronizationContext sc;

        public DorveraDevice() : this(IDs.USB_VID, IDs.PID_TYMP) { }
        public DorveraDevice(int vid, int pid) : this(vid, pid, 0) { }

        public DorveraDevice(int vendorId, int productId, int productId2 = 0) {
            this.sc = SynchronizationContext.Current;
            evokeEvents = sc != null;
            this.vid = vendorId;
            this.pid = productId;
            this.pid2 = productId2;

            // Product id 0xb00d gets a 1 ms interval and output-report writes. Any other id gets
            // 100 ms and feature reports.
            if (pid == 0xb00d) {
                reportInterval = 1;
            }
            else {
                reportInterval = 100;
            }

            // Registering here lets a device that arrives later connect without Connect being
            // called.
            connectedDevices = HidSharp.DeviceList.Local;
            connectedDevices.Changed += onDeviceListChanged;
        }

        public bool Connect() {
            // Disconnect removes the device list handler; it is added here again, once.
            connectedDevices.Changed -= onDeviceListChanged;
            connectedDevices.Changed += onDeviceListChanged;
            // The scan runs synchronously. If another scan is running or drivers are installing,
            // it only schedules a retry, so this can return false while a later retry still
            // connects and raises Connected.
            onDeviceListChanged(null, null);
            
            return IsDeviceConnected;
        }

        public void ConnectAndReTry() {
            Connect();
        }

        public void Disconnect() {
            connectedDevices.Changed -= onDeviceListChanged;
            if (hidStream != null)
                hidStream.Dispose();
        }

        public bool IsInstallingDrivers => connectedDevices.AreDriversBeingInstalled;
        public int Status => status;

        /// <summary>
        /// Earliest TickCount at which the next command may be sent. Comparing by subtraction keeps
        /// the wait correct when TickCount wraps.
        /// </summary>
        int nextCommandSendTick = Environment.TickCount;
        public override void SendMessage(CommandMessage message) {
            // Without an open stream the message is dropped. Exceptions from the wait or the send
            // are caught and discarded, and the caller is not told.
            if (hidStream != null) {
                try {
                    // Blocks the caller in 1 ms sleeps. With interval 100, a send at tick 5000
                    // holds the next send until tick 5100.
                    while (nextCommandSendTick - Environment.TickCount > 0) {
                        Thread.Sleep(1);
                    }
                    nextCommandSendTick = Environment.TickCount + reportInterval;
                    if (reportInterval > 1)
                        hidStream.SetFeature(message.MessageData);
                    else
                        hidStream.Write(message.MessageData);
                }
                catch { }
            }
        }

        // init pump and wait for ready status, but with spam filter
        public bool initPump() {
            var origEvokeEvents = evokeEvents;
            evokeEvents = false; // hide fake status messages

            // set dummy status
            status = 0xAFFE;
            // ParseHID sees the marker set above and swallows the first status report after this
            // command, resetting status to 0. Only a later report can set the init-ok state this
            // loop waits for.
            SendCommand(Commands.TYMP_PUMP_INIT);

            // status is written by ParseHID on the receiver thread. This loop polls it every 1 ms
            // and blocks the caller meanwhile.
            var giveupTime = DateTime.Now.AddSeconds(3);
            // Gives up after 3 seconds and returns false.
            while (status != (int)PumpState.TYMP_STAT_INIT_OK && DateTime.Now < giveupTime)
            {
                Thread.Sleep(1);
            }

            evokeEvents = origEvokeEvents;
            return status == (int)PumpState.TYMP_STAT_INIT_OK;
        }

        /// <summary>
        /// Connected runs on the captured context, and with no context it is not raised.
        /// </summary>
        private void onStart(object sender, EventArgs args) {
            if (sc != null)
                sc.Post(o => {
                    if (Connected != null)
                        Connected();
                }, null);
        }
        private void onStop(object sender, EventArgs args) {
            if (sc != null)
                sc.Post(o => {
                    if (DisConnected != null)
                        DisConnected();
                }, null);
        }

        /// <summary>
        /// Set to 1 by CompareExchange while a scan runs and cleared when the scan ends.
        /// </summary>
        int processingDeviceList = 0;
        private void onDeviceListChanged(object sender, HidSharp.DeviceListChangedEventArgs args) {
            // Retries every second until driver installation ends and no other scan is running;
            // the flag is taken atomically, so two threads cannot scan at once.
            if (connectedDevices.AreDriversBeingInstalled || Interlocked.CompareExchange(ref processingDeviceList, 1, 0) != 0) {
                Task.Delay(1000).ContinueWith(t => onDeviceListChanged(null, null));
                return;
            }
            // Devices with the second product id come after those with the first, so the first id
            // wins when both are present.
            var hidDeviceList = connectedDevices.GetHidDevices(vid, pid).ToList();
            if(pid2 != 0) {
                hidDeviceList.AddRange(connectedDevices.GetHidDevices(vid, pid2));
            }
            // build list of matching hid devices
            if (hidDeviceList.Count > 0) {
                // if we're not connected, open and register for events
                if (!IsDeviceConnected) { 
                    device = hidDeviceList[0];
                    inputReportBuffer = new byte[device.GetMaxInputReportLength()];
                    // The stream of a lost device is released before a new one is opened.
                    hidStream?.Dispose();
                    if (device.TryOpen(out hidStream)) {
                        // Sizes every CommandMessage built afterwards from the device's report,
                        // minus the report id byte. A 9-byte report gives 8.
                        CommandMessage.REPORT_SIZE_TO_DEVICE = device.GetMaxOutputReportLength() - 1;
                        hidStream.WriteTimeout = 300;
                        ReportDescriptor descriptor = hidDeviceList[0].GetReportDescriptor();
                        
                        inputReceiver = descriptor.CreateHidDeviceInputReceiver();
                        inputReceiver.Received += onReceivedData;
                        inputReceiver.Started += onStart;
                        inputReceiver.Stopped += onStop;

                        inputReceiver.Start(hidStream);
                        // The vendor id goes in the upper 16 bits and the product id in the lower.
                        // Vendor 0x1234 with product 0x0001 gives 0x12340001.
                        UsbId = device.ProductID | (device.VendorID << 16);
                    }
                }
            }
            processingDeviceList = 0;
        }

        public byte[] WaitForReport(int timeout) {
            if (!IsDeviceConnected)
                return null;
            // The Received handler is detached so onReceivedData does not drain the report this
            // loop waits for, and it is attached again before returning.
            inputReceiver.Received -= onReceivedData;
            HidSharp.Reports.Report receivedReport;
            var waitMs = 10;
            // Polls every 10 ms. A timeout of 25 falls to 15, then 5, then -5 after three empty
            // reads, and null is returned.
            while (!inputReceiver.TryRead(inputReportBuffer, 0, out receivedReport)) {
                Thread.Sleep(waitMs);
                timeout -= waitMs;
                if (timeout < 0) {
                    break;
                }
            }
            inputReceiver.Received += onReceivedData;
            // A copy is returned because both read paths reuse inputReportBuffer.
            return timeout < 0 ? null : (byte[])inputReportBuffer.Clone();
        }

        private void onReceivedData(object sender, EventArgs args) {
            var receiver = sender as HidDeviceInputReceiver;

            HidSharp.Reports.Report report;
            while (receiver.TryRead(inputReportBuffer, 0, out report)) {
                if (evokeEvents && DataReceived != null) {
                    // Cloned because the loop may overwrite the shared buffer with the next report
                    // before the posted callback runs.
                    var inputBytes = (byte[])inputReportBuffer.Clone();
                    sc.Post(o => DataReceived(inputBytes), null);
                }

                // Runs on the receiver thread, so status is updated even while event posting is
                // off.
                ParseHID(inputReportBuffer);
            }
        }

        private void ParseHID(byte[] data) {
            // Byte 1 selects the report type, and types not listed here are ignored. Report
            // objects are built here from the shared buffer, and only those objects are posted.
            switch (data[1]) {
                case Commands.TYMP_DTA_STATUS:
                case Commands.TYMP_DTA_STATUS16:
                    // 'S' carries 32-bit probe values, 's' 16-bit ones; TympHIDReport
                    // decodes both.
                    var report = new TympHIDReport(data);
                    if (status == 0xAFFE) {
                        status = 0; // trick myself into not knowing about this one status
                    }
                    else {
                        status = report.status;
                        if (evokeEvents) {
                            sc.Post(o => {
                                if (ReportReceived != null)
                                    ReportReceived(report);
                            }, null);
                        }
                    }
                    break;
                case Commands.TYMP_DTA_CONFREPORT:
                    var confreport = new HIDReportConfig(data);
                    if (evokeEvents) {
                        sc.Post(o => {
                            if (ConfigReportReceived != null)
                                ConfigReportReceived(confreport);
                        }, null);
                    }
                    break;
                case Commands.TYMP_DTA_MAXLEVEL:
                // Both types decode into the same class and raise CalibReportReceived.
                case Commands.TYMP_DTA_CALTAB:
                    var calreport = new HIDReportCaltab(data);
                    if (evokeEvents) {
                        sc.Post(o => {
                            if (CalibReportReceived != null)
                                CalibReportReceived(calreport);
                        }, null);
                    }
                    break;
                case Commands.DTA_TEOAE:
                    var tereport = new TeoaeHIDReport(data);
                    if (evokeEvents) {
                        sc.Post(o => {
                            if (TeoaeReportReceived != null)
                                TeoaeReportReceived(tereport);
                        }, null);
                    }
                    break;
                case Commands.DTA_DPOAE:
                    var dpreport = new DpoaeHIDReport(data);
                    if (evokeEvents) {
                        sc.Post(o => {
                            if (DpoaeReportReceived != null)
                                DpoaeReportReceived(dpreport);
                        }, null);
                    }
                    break;
                case Commands.DTA_AUDIOMETRY:
                    var audioreport = new AudioHIDReport(data);
                    if (evokeEvents) {
                        sc.Post(o => {
                            if (AudioReportReceived != null)
                                AudioReportReceived(audioreport);
                        }, null);
                    }
                    break;
            }
        }
    }
}

/*
 * Connects to the measuring device over USB, falling back to a bonded Bluetooth serial link, and
 * runs a background reader thread that turns incoming bytes into typed reports. Connect picks the
 * transport and starts loopReadUSB or loopReadBLUE, and each loop passes complete reports to
 * ParseHID, which updates status and posts events through the synchronization context captured at
 * construction. SendMessage writes commands on whichever transport is open. Disconnect stops the
 * reader, closes the link and clears the endpoints. A reader that sees its link fail calls
 * Disconnect and schedules ConnectAndReTry, which calls Connect once a second until it succeeds.
 */
using Dorvera.CommunicationLayer;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using System;
using Android.Hardware.Usb;
using Java.Util;
using Java.Nio;
using Android.Bluetooth;
using System.Collections.Generic;
using System.Linq;

namespace XamaCurvea.Droid {
    class AndroidDorveraDevice : DorveraDeviceBase, IDorveraDevice {

        /// <summary>
        /// Set by ConnectUSB to the last bulk OUT endpoint found; a non-null value is what marks
        /// the USB link as open for IsDeviceConnected and SendMessage.
        /// </summary>
        private UsbEndpoint OutputEndpoint;
        private UsbEndpoint InputEndpoint;
        private UsbDeviceConnection deviceConnection = null;

        private System.Threading.Thread readerThread;

        public bool IsDeviceConnected { get { return OutputEndpoint != null || (btSocket?.IsConnected ?? false); } }

        public int Status => status;

        // Android installs no drivers for a USB or Bluetooth device.
        public bool IsInstallingDrivers => false;

        /// <summary>
        /// Last status taken from a status report, or the marker value initPump sets before it
        /// sends the pump init command.
        /// </summary>
        private int status = 0;
        public event DataReceivedDelegate DataReceived;
        public event DisConnectedDelegate DisConnected;
        public event ConnectedDelegate Connected;
        public event ReportAvailableDelegate ReportReceived;
        public event TeoaeReportAvailableDelegate TeoaeReportReceived;
        public event DpoaeReportAvailableDelegate DpoaeReportReceived;
        public event AudioReportAvailableDelegate AudioReportReceived;
        public event CalibReportAvailableDelegate CalibReportReceived;
        public event ConfigReportAvailableDelegate ConfigReportReceived;
        
        /// <summary>
        /// Every event is posted through this context, so the object must be created on a thread
        /// that has one, such as the UI thread; with a null context each Post would throw.
        /// </summary>
        System.Threading.SynchronizationContext sc=null;

        /// <summary>
        /// Lets only one USB transfer run on the connection at a time: both the reader's bulk read
        /// and SendMessage's queued request take it.
        /// </summary>
        System.Threading.Semaphore usbSemaphore = new System.Threading.Semaphore(1, 1);

        public AndroidDorveraDevice() {
            sc = System.Threading.SynchronizationContext.Current;
        }

        bool tryBtConnect = false;
        private Java.Util.UUID BLUETOOTH_SPP = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// Returns true and posts Connected at once if a link is already up. Otherwise USB is tried
        /// first. Bluetooth is only tried once an earlier call has already failed on USB, so the
        /// first failing call returns false without touching Bluetooth and a later one, for example
        /// from ConnectAndReTry, attempts it.
        /// </summary>
        public bool Connect() {
            if (IsDeviceConnected) {
                sc.Post(delegate (object o) {
                    if (Connected != null) Connected();
                }, null);

                return true;
            }

            if (ConnectUSB()) {
                doRead = true;
                evokeEvents = true;
                readerThread = new System.Threading.Thread(loopReadUSB);
                readerThread.Start();

                // USB raises Connected here; the Bluetooth path returns without it, and
                // loopReadBLUE raises it when the first full message arrives.
                sc.Post(delegate (object o) {
                    if (Connected != null) Connected();
                }, null);

                return true;
            }
            if (!tryBtConnect) {
                tryBtConnect = true;
            } else {
                if (ConnectBT()) {
                    doRead = true;
                    evokeEvents = true;
                    readerThread = new System.Threading.Thread(loopReadBLUE);
                    readerThread.Start();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each failed attempt schedules another one a second later on a task continuation, so
        /// retries go on until Connect succeeds without growing the stack.
        /// </summary>
        public void ConnectAndReTry() {
            if (!Connect()) {
                System.Threading.Tasks.Task.Delay(1000).ContinueWith(delegate (System.Threading.Tasks.Task t) { ConnectAndReTry(); });
            }
        }

        public void Disconnect() {
            doRead = false;
            evokeEvents = false;
            // A Bluetooth read waits until data comes or the socket closes, so the socket is
            // closed before the reader is joined.
            var btConnected = btSocket?.IsConnected ?? false;
            if (btConnected) btSocket.Close();
            if (readerThread?.IsAlive ?? false) {
                // The reader thread itself calls Disconnect when its link fails; joining would
                // then wait on its own exit forever, so the join is skipped on that thread.
                if (readerThread.ManagedThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId) {
                    System.Console.WriteLine("trying to join readerthread....");
                    readerThread.Join();
                }
            }
            // DisConnected is posted only if a USB connection or a connected Bluetooth socket was
            // actually open.
            if (deviceConnection != null) {
                deviceConnection.Close();
                sc.Post(delegate (object o) {
                    if (DisConnected != null) DisConnected();
                }, null);
            } else if (btConnected) {
                sc.Post(delegate (object o) {
                    if (DisConnected != null) DisConnected();
                }, null);
            }
            OutputEndpoint = null;
            InputEndpoint = null;
            deviceConnection = null;
        }

        BluetoothSocket btSocket = null;
        /// <summary>
        /// Tries each bonded device whose name starts with either prefix, in enumeration order, and
        /// keeps the first whose RFCOMM socket connects. A failed Connect throws; that is swallowed
        /// so IsConnected decides, and the failed socket is closed before the next candidate.
        /// Returns false if there is no adapter or it is off.
        /// </summary>
        public bool ConnectBT() {
            if (BluetoothAdapter.DefaultAdapter?.IsEnabled ?? false) {
                foreach (var btd in BluetoothAdapter.DefaultAdapter.BondedDevices) {
                    if (btd.Name.StartsWith("nanoTymp.BLUE")||btd.Name.StartsWith("RN4678")) {
                        btSocket = btd.CreateRfcommSocketToServiceRecord(BLUETOOTH_SPP);
                        System.Console.WriteLine(">>>> start connect");
                        try {


                            btSocket.Connect();
                        }catch {
                        }

                        System.Console.WriteLine(">>>> done connect");
                        if (btSocket.IsConnected)
                            return true;
                        btSocket.Close();

                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Opens the first attached device with the expected vendor and product IDs, and returns
        /// false unless permission is already granted. Bulk IN and OUT endpoints are searched on
        /// every interface, the last one found for each direction is kept, and the interface
        /// holding it is claimed with force.
        /// </summary>
        public bool ConnectUSB() {
            UsbManager um;

            UsbDevice device = null;
            um = Android.App.Application.Context.GetSystemService("usb") as UsbManager;
            IDictionary<string, UsbDevice> deviceList = um.DeviceList;
            foreach (string key in deviceList.Keys) {
                Console.WriteLine("device attached vid {0} pid {1}", deviceList[key].VendorId, deviceList[key].ProductId);
                if (deviceList[key].VendorId == IDs.USB_VID && deviceList[key].ProductId == IDs.PID_TYMP) {
                    device = deviceList[key];
                    break;
                }

            }
            if (device == null)
                return false;

            bool hasPerms = um.HasPermission(device);
            Console.WriteLine("device permission {0}", hasPerms);

            if (!hasPerms) return false;

            try {
                deviceConnection = um.OpenDevice(device);
                Console.WriteLine("Connected with {0}, {1} interfaces", deviceConnection.Serial, device.InterfaceCount);
                for (int j = 0; j < device.InterfaceCount; j++) {
                    var iface = device.GetInterface(j);
                    Console.WriteLine("interfaces {0} has {1} endpoints", j, iface.EndpointCount);
                    for (int i = 0; i < iface.EndpointCount; i++) {
                        UsbEndpoint endpoint = iface.GetEndpoint(i);
                        if (endpoint.Type == UsbAddressing.XferBulk) {
                            if (endpoint.Direction == UsbAddressing.In) {
                                InputEndpoint = endpoint;
                                deviceConnection.ClaimInterface(iface, true);
                                Console.WriteLine(string.Format("got IN ep with j={0} i={1}", j, i));


                            }
                            if (endpoint.Direction == UsbAddressing.Out) {
                                OutputEndpoint = endpoint;
                                // The OUT packet size becomes CommandMessage's outgoing report
                                // size, a static value shared by every message.
                                CommandMessage.REPORT_SIZE_TO_DEVICE = OutputEndpoint.MaxPacketSize;
                                Console.WriteLine(string.Format("got OUT ep with j={0} i={1}", j, i));
                                bool s = deviceConnection.ClaimInterface(iface, true);
                                Console.WriteLine("req ClaimInterface {0}", s);

                            }

                        }
                    }
                }
            }
            catch (Exception) {
                // Any exception while opening the device or claiming interfaces ends as false.
                return false;
            }
            return true;
        }

        // special case for nanotymp PDD
        public bool initPump() {
            evokeEvents = false; // dont pass events to outside world
            status = 45054;
            SendCommand(Commands.TYMP_PUMP_INIT);
            DateTime dt = DateTime.Now.AddSeconds(3);
            while (status != (int)PumpState.TYMP_STAT_INIT_OK && DateTime.Now < dt) {
                System.Threading.Thread.Sleep(1);
            }
            evokeEvents = true;
            return status == (int)PumpState.TYMP_STAT_INIT_OK;
        }

        /// <summary>
        /// On USB, a request is queued on OutputEndpoint and RequestWait blocks until a request on
        /// the connection completes, all under the semaphore. API level 26 and above queues the
        /// ByteBuffer as is; older levels pass the length explicitly.
        /// </summary>
        public override void SendMessage(CommandMessage message) {
            if (OutputEndpoint != null) {
                var bytes = message.MessageData;
                ByteBuffer bb = ByteBuffer.Wrap(bytes);

                usbSemaphore.WaitOne();
                UsbRequest rq = new UsbRequest();
                rq.Initialize(deviceConnection,OutputEndpoint);
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O) {
                    
                    rq.Queue(bb);
                } else {
                    rq.Queue(bb, bytes.Length);
                }

                deviceConnection.RequestWait();
                rq.Close();
                usbSemaphore.Release();
            }
            else if ((btSocket?.IsConnected??false))
            {
                // On Bluetooth, sends are spaced at least 100 ms apart: the loop waits for the
                // stored tick and then sets the next allowed one. Comparing the difference rather
                // than the raw values still works when Environment.TickCount wraps.
                while (nextCommandSendTick - Environment.TickCount > 0)
                    System.Threading.Thread.Sleep(1);// dont overrun nanotymp 
                nextCommandSendTick = Environment.TickCount + 100;
                // The Bluetooth link sends the message's GetTtMessageData form rather than
                // MessageData.
                btSocket.OutputStream.Write(message.GetTtMessageData());
            }
        }

        private int nextCommandSendTick = Environment.TickCount;
        /// <summary>
        /// Both reader loops run while this is true; Connect sets it and Disconnect clears it.
        /// </summary>
        private bool doRead = true;
        /// <summary>
        /// While false, ParseHID and loopReadBLUE raise no report or DataReceived events; initPump
        /// and Disconnect clear it.
        /// </summary>
        private bool evokeEvents = true;

        void loopReadUSB() {
            int actualLength = -1;
            while (doRead) {


                // Each read asks for one byte more than the endpoint's packet size, for example 65
                // bytes for a 64-byte endpoint. Only a transfer returning exactly that length is
                // parsed, and other lengths are dropped.
                int USB_REPORTSIZE = InputEndpoint.MaxPacketSize+1;
                byte[] inputBytes = new byte[USB_REPORTSIZE];
                usbSemaphore.WaitOne();
                // Two-second timeout keeps the loop able to see doRead turning false; a timeout
                // also gives -1, so only a -1 that comes before it is treated as a lost device.
                var transferStart = Environment.TickCount;
                actualLength = deviceConnection.BulkTransfer(InputEndpoint, inputBytes, USB_REPORTSIZE, 2000);
                usbSemaphore.Release();

                if (actualLength == USB_REPORTSIZE) {
                    ParseHID(inputBytes);
                    // The pause comes after the semaphore is released, which leaves a gap in which
                    // SendMessage can take it.
                    System.Threading.Thread.Sleep(5);
                } else if (actualLength == -1 && Environment.TickCount - transferStart < 2000) {
                    // Disconnect clears doRead, so this loop ends once the retry is scheduled.
                    Disconnect();
                    System.Threading.Tasks.Task.Delay(1000).ContinueWith(delegate (System.Threading.Tasks.Task t) { ConnectAndReTry(); });
                }
            }
        }


        /// <summary>
        /// A Bluetooth message is 49 bytes: it starts with byte 2, and its second byte gives the
        /// type, while a 2-byte 'A' message is an acknowledgement. Bytes are copied one at a time
        /// into message, and msgindex drives a small state machine that drops bad bytes and
        /// resyncs.
        /// </summary>
        void loopReadBLUE() {
            byte[] inputBytes = new byte[1024];
            byte[] message = new byte[49];
            int msgindex = 0;
            int bytesread;
            int startSyncCount = 0;
            int acks = 0;
            int roundtrip = 0;
            int nokcount = 0;
            int counter = 0;
            bool firstMessage = true;
            while (doRead) {

                try {
                    bytesread = btSocket.InputStream.Read(inputBytes, 0, inputBytes.Length);
                }
                catch {
                    // A read ended by Disconnect closing the socket ends the loop, with no reconnect.
                    if (!doRead) break;
                    Disconnect();
                    System.Threading.Tasks.Task.Delay(1000).ContinueWith(delegate (System.Threading.Tasks.Task t) { ConnectAndReTry(); });
                    bytesread = 0;

                }
                // A single read of exactly 49 bytes that begins a status message restarts assembly
                // and discards any partial message; startSyncCount counts these.
                if (bytesread == 49 && inputBytes[0] == 2 && inputBytes[1] == 'S') {
                    msgindex = 0;
                    startSyncCount++;
                }
                // Logs counters every 100 reads. counter is already incremented when the
                // percentage is computed, so the divisor is at least 1.
                if (counter++ % 100 == 0) Console.WriteLine(string.Format("############ stats: acks={0}, rep={1}, err={2}, startsync={3}", acks, roundtrip, nokcount, (100*startSyncCount/counter)));

                for (int i = 0; i < bytesread; i++) {
                    message[msgindex++] = inputBytes[i];
                    switch (msgindex) {
                        case 1:
                            if (message[0] != 2) {
                                msgindex = 0;
                                nokcount++;
                            }
                            break;
                        case 2:
                            switch (message[1]) {
                                case (byte)'A':
                                    // bluetooth ACK-message from nanoTymp
                                    msgindex = 0;
                                    acks++;
                                    break;
                                case (byte)'C':
                                case (byte)'M':
                                case (byte)'S':
                                    break;
                                // A second start byte is taken as the start of a new message:
                                // message[0] already holds 2, so resuming at index 1 keeps it.
                                case 2:
                                    msgindex = 1;
                                    break;
                                default:
                                    nokcount++;
                                    msgindex = 0;
                                    break;
                            }
                            break;
                        case 49:
                            // Post the raw data to the event handler if there is an external handler

                            if (evokeEvents) {
                                if (DataReceived != null) {
                                    // message is reused for the next frame, so handlers get a
                                    // copy.
                                    byte[] msg = (byte[])message.Clone();
                                    sc.Post(delegate (object o) { DataReceived(msg); }, null);
                                }
                            }
                            ParseHID(message);
                                if (firstMessage) {
                                    sc.Post(delegate (object o) {
                                        if (Connected != null) Connected();
                                    }, null);
                                    firstMessage = false;
                                }
                            roundtrip++;
                            msgindex = 0;
                            break;
                    }
                }




            }
        }



        /// <summary>
        /// Dispatches on the type byte at index 1. Status reports ('s' or 'S') set status, except
        /// the first after initPump's marker, which only resets status to 0 and raises nothing.
        /// Config and calibration reports ('C', 'M', 'T') only raise their events. Other types are
        /// ignored.
        /// </summary>
        private void ParseHID(byte[] data) {
            switch (data[1]) {
                case (byte)'s':
                case (byte)'S':
                    TympHIDReport report = new TympHIDReport(data);
                    if (status == 45054) {
                        status = 0;
                    } else {
                        status = report.status;
                        if (evokeEvents) {
                            sc.Post(delegate (object o) {
                                if (ReportReceived != null) ReportReceived(report);
                            }, null);
                        }
                    }
                    break;
                case (byte)'C':
                    HIDReportConfig confreport = new HIDReportConfig(data);
                    if (evokeEvents) {
                        sc.Post(delegate (object o) {
                            if (ConfigReportReceived != null) ConfigReportReceived(confreport);
                        }, null);
                    }
                    break;
                case (byte)'M':
                case (byte)'T':
                    HIDReportCaltab calreport = new HIDReportCaltab(data);
                    if (evokeEvents) {
                        sc.Post(delegate (object o) {
                            if (CalibReportReceived != null) CalibReportReceived(calreport);
                        }, null);
                    }
                    break;
            }
        }
    }
}

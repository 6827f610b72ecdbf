/*
 * Finds a button on the serial ports and reports its state. When the device list changes and no
 * button is open, a scanner thread probes the ports in parallel, skipping those with a Bluetooth
 * name. The first port that yields a 0 or 1 byte becomes the button stream and starts a monitor
 * thread. The monitor turns each 1 or 0 byte into a pressed or released event. On a read failure
 * it drops the stream, so the next device-list change scans again. Events go to the
 * SynchronizationContext captured in the constructor and are not raised without one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;

namespace Dorvera.CommunicationLayer {

    public class SerialPatientResponseButton {
        public event PatientButtonStateChangedDelegate PatientButtonStateChanged;
        public event PatientButtonAvailableChangedDelegate PatientButtonAvailableChanged;

        private SerialStream patientButtonStream = null;
        private SynchronizationContext sc;
        private Thread monitorThread;
        private Thread scannerThread;
        private bool runMonitor;
        private bool runScanner;

        private DeviceList connectedDevices;

        public SerialPatientResponseButton() {
            // Events are posted to the context that is current here, and Setup must be called
            // before any scan runs.
            this.sc = SynchronizationContext.Current;
        }

        public void Setup() {
            connectedDevices = DeviceList.Local;
            connectedDevices.Changed += ConnectedDevices_Changed;
            ConnectedDevices_Changed(null, null);
        }

        private void ConnectedDevices_Changed(object sender, DeviceListChangedEventArgs e) {
            // Each change while no button is open starts a new scanner thread. scannerAttempts is
            // shared, so this also resets the count of a scan already running.
            if (patientButtonStream == null) {
                scannerAttempts = 3;
                scannerThread = new Thread(ScanForButton);
                scannerThread.Start();
            }
        }

        public void Disconnect() {
            runMonitor = false;
            runScanner = false;
            // Releases the button and the device list handler; Setup adds the handler again.
            if (connectedDevices != null) connectedDevices.Changed -= ConnectedDevices_Changed;
            patientButtonStream?.Close();
            patientButtonStream = null;
        }

        int scannerAttempts;

        private void ScanForButton() {
            runScanner = true;
            while (runScanner && scannerAttempts > 0) {
                System.Console.WriteLine("serialports BEGIN");
                var possiblePorts = connectedDevices.GetSerialDevices();
                Parallel.ForEach(possiblePorts, (serialDevice, loopState) => {
                    if(!runScanner) loopState.Stop();
                    var didstr = serialDevice.DevicePath;
                    if (serialDevice.GetFriendlyName().ToLower().Contains("bluetooth")) {
                        didstr += " Skipping BT";
                        Console.WriteLine(didstr);
                        return;
                    }
                    didstr += " try open";
                    SerialStream serialStream;
                    if (serialDevice.TryOpen(out serialStream)) {
                        didstr += " ok.";
                        serialStream.BaudRate = 9600;
                        // A probe waits for a first byte, and reads that return -1 are retried up
                        // to five more times, 100 ms apart.
                        serialStream.ReadTimeout = 1800;
                        try {
                            var ch = serialStream.ReadByte();
                            var i = 5;
                            while(ch == -1 && i > 0) {
                                Thread.Sleep(100);
                                ch = serialStream.ReadByte();
                                --i;
                            }
                            // Only a first byte of 0 or 1 marks a button, the same values Monitor
                            // reads as released and pressed. The first port to match claims the
                            // field and stops further attempts.
                            if ((ch == 0 || ch == 1) && patientButtonStream == null) {
                                patientButtonStream = serialStream;
                                didstr += " FOUND BUTTON";
                                monitorThread = new Thread(Monitor);
                                monitorThread.Start();
                                runScanner = false;
                            }
                        }
                        catch (Exception e) {
                            didstr += " Exception (" + e.Message + ")";
                        }
                        finally {
                            // Ports that were not claimed are closed, whether the probe matched,
                            // failed or threw.
                            if (patientButtonStream != serialStream)
                                serialStream.Close();
                        }
                    }
                    else {
                        didstr += " failed to open";
                    }
                    Console.WriteLine(didstr);
                });

                Console.WriteLine("serialports END");
                // Three attempts with one second between them. After the last one the thread ends,
                // with no button if none matched.
                --scannerAttempts;
                if (scannerAttempts > 0) {
                    Thread.Sleep(1000);
                }
            }
        }

        private void Monitor() {
            runMonitor = true;
            // Starts as released, so a first 0 byte raises no event.
            var buttonDown = false;
            var oldState = buttonDown;
            var buff = new byte[1];

            if (sc != null)
                sc.Post(o => {
                    if (PatientButtonAvailableChanged != null)
                        PatientButtonAvailableChanged(true);
                }, null);

            while (runMonitor) {
                try {
                    var bytesRead = patientButtonStream.Read(buff, 0, 1);
                    if (bytesRead == 1) {
                        // Bytes other than 0 and 1 leave the state unchanged.
                        if (buff[0] == 1) buttonDown = true;
                        if (buff[0] == 0) buttonDown = false;
                        // Only changes are posted. buttonStateToPost is copied on each pass, so
                        // each callback reports the state of its own change.
                        if (oldState != buttonDown) {
                            oldState = buttonDown;
                            var buttonStateToPost = buttonDown;
                            if (sc != null)
                                sc.Post(o => {
                                    if (PatientButtonStateChanged != null)
                                        PatientButtonStateChanged(buttonStateToPost);
                                }, null);
                        }
                    }
                }
                catch {
                    // Any read exception counts as losing the button. The stream is closed and
                    // cleared, so the next device-list change starts a new scan, and availability
                    // false is posted.
                    Console.WriteLine("Lost patient button");
                    runMonitor = false;
                    patientButtonStream?.Close();
                    patientButtonStream = null;
                    if (sc != null)
                        sc.Post(o => {
                            if (PatientButtonAvailableChanged != null)
                                PatientButtonAvailableChanged(false);
                        }, null);
                }
            }
        }
    }
}

// Stand-in for the nanoTymp tympanometer: a simulated device that runs in real time and computes every
// report from its state (pump, pressure, probe in an ear or a cavity, gain, reflex tone, stored dates).
// The Android host stand-in (stubs/Android) attaches it over USB or Bluetooth.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CommunicationLayer;
using Dorvera.CommunicationLayer;

namespace NanoTymp
{
    public class Tymp
    {
        public const int UsbReportSize = 65;
        public const int BluetoothMessageSize = 49;

        private readonly object gate = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Action<byte[]> link;
        private bool bluetooth;

        private long pumpReadyAt = long.MaxValue;
        private double pressure;
        private int targetPressure;
        private int rate = 100;
        private long toneUntil;
        private int toneLevel;
        private int probeTone = 226;
        private bool inEar = true;
        private double ecv = 1.00, ytm = 0.70, peakPressure = -20, cavity;
        private double gain = 1.0;
        private DateTime lastCalDate = new DateTime(2026, 1, 15);
        private DateTime nextCalDate = Date16.NotSet;
        private uint modules;
        private int build = 900;
        private bool unplugged;

        public Tymp()
        {
            new Thread(Run) { IsBackground = true, Name = "nanoTymp" }.Start();
        }

        // What a test may set or read.
        public void ProbeInEar(double ecvMl = 1.00, double ytmMl = 0.70, double peakDaPa = -20) { lock (gate) { inEar = true; ecv = ecvMl; ytm = ytmMl; peakPressure = peakDaPa; } }
        public void ProbeInCavity(double volumeMl) { lock (gate) { inEar = false; cavity = volumeMl; } }
        public double Gain { set { lock (gate) gain = value; } }
        public DateTime LastCalDate { get { lock (gate) return lastCalDate; } }
        public DateTime NextCalDate { get { lock (gate) return nextCalDate; } set { lock (gate) nextCalDate = value; } }
        public uint Modules { set { lock (gate) modules = value; } }
        public int Build { set { lock (gate) build = value; } }
        public bool Unplugged { get { lock (gate) return unplugged; } set { lock (gate) unplugged = value; } }
        public int ProbeTone { get { lock (gate) return probeTone; } }
        public int Pressure { get { lock (gate) return (int)Math.Round(pressure); } }
        public bool LinkOpen { get { lock (gate) return link != null; } }

        /// <summary>
        /// A transport opens its link: reports go to send, as USB reports or as Bluetooth messages.
        /// </summary>
        public void Open(Action<byte[]> send, bool overBluetooth)
        {
            lock (gate) { link = send; bluetooth = overBluetooth; }
        }

        public void Close()
        {
            lock (gate) link = null;
        }

        /// <summary>
        /// A USB output report: byte 0 report id, byte 1 command, parameters from byte 2.
        /// </summary>
        public void UsbCommand(byte[] report)
        {
            var parameters = new byte[report.Length - 2];
            Array.Copy(report, 2, parameters, 0, parameters.Length);
            Execute(report[1], parameters);
        }

        /// <summary>
        /// A Bluetooth frame: 'T', length, command, parameters, 't'; each command is acknowledged.
        /// </summary>
        public void BluetoothFrame(byte[] frame)
        {
            if (frame.Length < 4 || frame[0] != 'T' || frame[1] != frame.Length || frame[frame.Length - 1] != 't') return;
            var parameters = new byte[frame.Length - 4];
            Array.Copy(frame, 3, parameters, 0, parameters.Length);
            Send(new byte[] { 2, (byte)'A' });
            Execute(frame[2], parameters);
        }

        private void Execute(byte command, byte[] p)
        {
            lock (gate)
            {
                var now = clock.ElapsedMilliseconds;
                switch (command)
                {
                    case Commands.TYMP_PUMP_INIT:
                        pumpReadyAt = now + 100;
                        break;
                    case Commands.TYMP_SET_PRESSURE:
                        targetPressure = BitConverter.ToInt16(p, 0);
                        rate = BitConverter.ToInt16(p, 2);
                        break;
                    case Commands.TYMP_SET_REFLEX_TONE:
                        toneLevel = BitConverter.ToInt16(p, 2);
                        toneUntil = now + BitConverter.ToInt16(p, 4) * 36000 / 226;
                        break;
                    case Commands.TYMP_SET_MULITFREQ_EX:
                        probeTone = BitConverter.ToInt16(p, 0);
                        break;
                    case Commands.TYMP_ADJUST_CAL:
                        gain = BitConverter.ToInt16(p, 0) / 1000.0 / Admittance(now);
                        break;
                    case Commands.SET_NEXT_CAL_DATE:
                        // Builds up to 861 know only TYMP_STORE_CALTAB.
                        if (build > 861) nextCalDate = Date16.FromDate16(BitConverter.ToUInt16(p, 0));
                        break;
                    case Commands.TYMP_STORE_CALTAB:
                        lastCalDate = Date16.FromDate16(BitConverter.ToUInt16(p, 0));
                        nextCalDate = Date16.FromDate16(BitConverter.ToUInt16(p, 2));
                        break;
                    case Commands.TYMP_QUERY_CONFIG:
                        Send(ConfigReport());
                        break;
                    case Commands.TYMP_QUERY_CALTAB:
                        Send(TableReport(Commands.TYMP_DTA_CALTAB, (500, 0), (1000, unchecked((byte)-10)), (2000, 5), (4000, 0)));
                        break;
                    case Commands.TYMP_QUERY_MAXLEVELS:
                        Send(TableReport(Commands.TYMP_DTA_MAXLEVEL, (500, Offset(100)), (1000, Offset(105)), (2000, Offset(105)), (4000, Offset(95))));
                        break;
                }
            }
        }

        private static byte Offset(int maxLevel) => (byte)((maxLevel - 60) * 4);

        /// <summary>
        /// The equivalent volume in ml that the probe sees now, before the gain.
        /// </summary>
        private double Admittance(long now)
        {
            if (!inEar) return cavity;
            var x = (pressure - peakPressure) / 50;
            var y = ecv + ytm / (1 + x * x);
            return now < toneUntil ? y - Math.Max(0, (toneLevel - 85) * 0.01) : y;
        }

        private void Run()
        {
            var last = clock.ElapsedMilliseconds;
            while (true)
            {
                Thread.Sleep(20);
                lock (gate)
                {
                    var now = clock.ElapsedMilliseconds;
                    var step = rate * (now - last) / 1000.0;
                    last = now;
                    pressure = Math.Abs(targetPressure - pressure) <= step ? targetPressure : pressure + Math.Sign(targetPressure - pressure) * step;
                    Send(StatusReport(now));
                }
            }
        }

        private byte[] NewReport(byte type)
        {
            var report = new byte[bluetooth ? BluetoothMessageSize : UsbReportSize];
            report[0] = 2;
            report[1] = type;
            return report;
        }

        private static void Put(byte[] report, int offset, byte[] value) => Array.Copy(value, 0, report, offset, value.Length);

        private byte[] StatusReport(long now)
        {
            var report = NewReport(Commands.TYMP_DTA_STATUS);
            report[2] = now >= pumpReadyAt ? (byte)PumpState.TYMP_STAT_INIT_OK : (byte)PumpState.TYMP_STAT_BOOTING;
            report[3] = now < toneUntil ? (byte)1 : (byte)0;
            var magnitude = Admittance(now) * gain * 4096000;
            Put(report, 4, BitConverter.GetBytes((int)(magnitude * 0.6)));
            Put(report, 8, BitConverter.GetBytes((int)(magnitude * 0.8)));
            Put(report, 36, BitConverter.GetBytes((uint)now));
            Put(report, 40, BitConverter.GetBytes((short)Math.Round(pressure)));
            Put(report, 44, BitConverter.GetBytes((short)Math.Round(pressure * 12 / 5)));
            return report;
        }

        private byte[] ConfigReport()
        {
            var report = NewReport(Commands.TYMP_DTA_CONFREPORT);
            report[2] = 1;
            Put(report, 4, BitConverter.GetBytes(20417));
            Put(report, 8, BitConverter.GetBytes(build));
            Put(report, 12, BitConverter.GetBytes((short)3));
            Put(report, 26, BitConverter.GetBytes(lastCalDate.ToDate16()));
            Put(report, 28, BitConverter.GetBytes(nextCalDate.ToDate16()));
            Put(report, 32, BitConverter.GetBytes(modules));
            return report;
        }

        private byte[] TableReport(byte type, params (int frequency, byte value)[] rows)
        {
            var report = NewReport(type);
            for (int i = 0; i < rows.Length; i++)
            {
                Put(report, 4 + 3 * i, BitConverter.GetBytes((ushort)rows[i].frequency));
                report[6 + 3 * i] = rows[i].value;
            }
            return report;
        }

        private void Send(byte[] report)
        {
            lock (gate)
            {
                if (link == null || unplugged) return;
                if (bluetooth && report[1] != 'A' && report[1] != 'C' && report[1] != 'M' && report[1] != 'S') return;
                link(report);
            }
        }
    }
}

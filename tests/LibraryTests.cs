/*
 * Pins down, through xUnit tests, how the communication layer encodes outgoing commands and
 * decodes incoming reports. Command tests compare a CommandMessage's padded report with its framed
 * form. Device tests put a recorder in place of SendMessage, so each helper's frame can be checked
 * byte by byte. Parsing tests build raw buffers at fixed offsets with BitConverter and read them
 * back through the report classes. Further tests cover 16-bit date packing, frequency labels and
 * the HID connect path. Parallel runs are switched off for the assembly, so a test that writes the
 * static CommandMessage.REPORT_SIZE_TO_DEVICE cannot change the report size another test sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunicationLayer;
using Dorvera.CommunicationLayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XamaCurvea.Tests
{
    public class CommandMessageTests
    {
        [Fact]
        public void BuildsTheReportAndTheBluetoothFrame()
        {
            CommandMessage.REPORT_SIZE_TO_DEVICE = 8;
            var message = new CommandMessage(0x70, new byte[] { 1, 2 });
            // The report is a leading 1, then the command and its parameters, zero-padded to
            // REPORT_SIZE_TO_DEVICE + 1 bytes, which is 9 here.
            Assert.Equal(new byte[] { 1, 0x70, 1, 2, 0, 0, 0, 0, 0 }, message.MessageData);
            // The frame wraps the command and parameters between fixed start and end bytes. Its
            // second byte is the total frame length: 6 here, and 4 for a command without
            // parameters.
            Assert.Equal(new byte[] { 0x54, 6, 0x70, 1, 2, 0x74 }, message.GetTtMessageData());
            Assert.Equal(new byte[] { 0x54, 4, 0x69, 0x74 }, new CommandMessage(0x69).GetTtMessageData());
        }

        [Fact]
        public void RefusesParametersTooLongForTheReport()
        {
            CommandMessage.REPORT_SIZE_TO_DEVICE = 8;
            // With a report size of 8 the command takes one byte, so 7 parameter bytes fit and 8
            // throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => new CommandMessage(1, new byte[8]));
            var fits = new CommandMessage(1, new byte[7]);
            // Restores the shared size for the other tests. The message built before it keeps its
            // 9-byte report, so the size is fixed when a message is constructed.
            CommandMessage.REPORT_SIZE_TO_DEVICE = 64;
            Assert.Equal(9, fits.MessageData.Length);
        }
    }

    public class DeviceBaseTests
    {
        /// <summary>
        /// Keeps the framed bytes instead of transmitting them, so the helpers can be checked
        /// without hardware.
        /// </summary>
        class Recorder : DorveraDeviceBase
        {
            public List<byte[]> Sent = new List<byte[]>();
            public override void SendMessage(CommandMessage message) => Sent.Add(message.GetTtMessageData());
        }

        /// <summary>
        /// Builds the expected frame through the same CommandMessage path, so these tests check
        /// only the parameter bytes each helper picks.
        /// </summary>
        static byte[] Frame(byte command, params byte[] parameters) =>
            new CommandMessage(command, parameters).GetTtMessageData();

        [Fact]
        public void HelpersSendTheirCommandBytes()
        {
            var device = new Recorder();
            device.sendPressureCommand(-300, 200);
            device.sendTonegenCommand(226, false);
            device.sendTonegenCommand(1000, true, 3, -1);
            device.sendReflexToneDurationCommand(1000, 95, 1000);
            device.sendCalibrationToneGenCommand(1000, 70);
            device.sendPIDGCommand(1, -2, 3, 4, true);
            device.sendPIDGCommand(1, -2, 3, 4, false);
            device.sendLEDCommand(LedState.LED_BLINK_FAST, 0x140);
            // Multi-byte values are little-endian: -300 becomes D4 FE, 1000 becomes E8 03, and -1
            // fills two bytes with FF. The calibration tone reuses command 116 with a zero pulse
            // count. sendPIDGCommand with true sends a 102 frame before 179, while false sends
            // only 180. The LED state goes out as 2, 0, and 0x140 as 40 01.
            Assert.Equal(new[] {
                Frame(0x70, 0xD4, 0xFE, 200, 0),
                Frame(110, 226, 0, 0, 11, 0, 0x20),
                Frame(110, 0xE8, 3, 1, 3, 0xFF, 0xFF),
                Frame(116, 0xE8, 3, 95, 0, 6, 0),
                Frame(116, 0xE8, 3, 70, 0, 0, 0),
                Frame(102, 1),
                Frame(179, 1, 0, 0xFE, 0xFF, 3, 0, 4),
                Frame(180, 1, 0, 0xFE, 0xFF, 3, 0, 4),
                Frame(108, 2, 0, 0x40, 1),
            }, device.Sent);
        }

        [Fact]
        public void ReflexDurationBecomesWholePulses()
        {
            var device = new Recorder();
            device.sendReflexToneDurationCommand(159, 80, 500);
            device.sendReflexToneDurationCommand(160, 80, 500);
            // Index 7 is the low byte of the pulse count, after the two header bytes, the command
            // and four parameter bytes. At 80 and 500, a frequency of 159 still gives zero whole
            // pulses, while 160 gives one.
            Assert.Equal(0, device.Sent[0][7]);
            Assert.Equal(1, device.Sent[1][7]);
        }
    }

    public class ReportParsingTests
    {
        static void Put(byte[] data, int offset, byte[] bytes) => Array.Copy(bytes, 0, data, offset, bytes.Length);

        [Fact]
        public void TympReportReadsThe32BitLayout()
        {
            // Byte 1 selects the layout, and this value gives 32-bit probe-tone pairs. Real and
            // imaginary parts interleave every 8 bytes from offset 4, so im[3] sits at 8 + 8·3 =
            // 32.
            var raw = new byte[49];
            raw[1] = 83; raw[2] = 79; raw[3] = 1;
            Put(raw, 4, BitConverter.GetBytes(1000));
            Put(raw, 8, BitConverter.GetBytes(-2000));
            Put(raw, 32, BitConverter.GetBytes(7));
            Put(raw, 36, BitConverter.GetBytes(12345u));
            Put(raw, 40, BitConverter.GetBytes((short)-150));
            raw[42] = 7; raw[43] = 3; raw[46] = 9;
            // The raw pressure short of 120 is expected to read back as 50, not as stored.
            Put(raw, 44, BitConverter.GetBytes((short)120));
            var report = new TympHIDReport(raw);
            Assert.Equal((79, true, 1000, -2000, 7), (report.status, report.reflex_on, report.probetone_re[0], report.probetone_im[0], report.probetone_im[3]));
            Assert.Equal((12345u, -150, 7, 3, 50, 9), (report.tick, report.pressure, report.position, report.pid_error, report.raw_pressure, report.rumble));
        }

        [Fact]
        public void TympReportScalesThe16BitLayout()
        {
            var raw = new byte[49];
            // This layout byte gives 16-bit pairs every 4 bytes, each scaled up by 4096 (a shift
            // of 12), so im[7] is at 6 + 4·7 = 34. The pressure at offset 40 is not scaled.
            raw[1] = 115;
            Put(raw, 4, BitConverter.GetBytes((short)3));
            Put(raw, 34, BitConverter.GetBytes((short)-1));
            Put(raw, 40, BitConverter.GetBytes((short)25));
            var report = new TympHIDReport(raw);
            Assert.Equal((3 << 12, -1 << 12, 25), (report.probetone_re[0], report.probetone_im[7], report.pressure));
        }

        /// <summary>
        /// Lays out a config report. Gain is at 2, serial and build at 4 and 8, and a six-byte prom
        /// ID at 20. The last and next calibration dates follow at 26 and 28, then the scales, the
        /// module mask and the counter.
        /// </summary>
        static byte[] Config(int build, uint modules, DateTime nextCal)
        {
            var raw = new byte[50];
            raw[2] = 5;
            Put(raw, 4, BitConverter.GetBytes(4711));
            Put(raw, 8, BitConverter.GetBytes(build));
            Put(raw, 20, new byte[] { 0xAB, 1, 2, 3, 4, 0xCD });
            Put(raw, 26, BitConverter.GetBytes(new DateTime(2024, 3, 15).ToDate16()));
            Put(raw, 28, BitConverter.GetBytes(nextCal.ToDate16()));
            Put(raw, 30, BitConverter.GetBytes((short)11));
            Put(raw, 32, BitConverter.GetBytes(modules));
            Put(raw, 36, BitConverter.GetBytes(99u));
            Put(raw, 40, BitConverter.GetBytes((short)12));
            Put(raw, 42, BitConverter.GetBytes((short)13));
            return raw;
        }

        [Fact]
        public void ConfigReportReadsItsFieldsByBuild()
        {
            var full = new HIDReportConfig(Config(701, License.TYMP1K, Date16.NotSet));
            // The prom ID reads back as uppercase hex of its six bytes.
            Assert.Equal((5, 4711, 701, "AB01020304CD", new DateTime(2024, 3, 15)), (full.gain, full.serial, full.build, full.promIDText(), full.lastcaldate));
            Assert.Equal((11, 12, 13, 99u, License.TYMP1K), (full.p_scale, full.i_scale, full.d_scale, full.counter, full.modules));
            // Build 700 leaves the scales and counter at zero, while 701 reads them. Module bits
            // are read at build 700 but not at 600.
            var b700 = new HIDReportConfig(Config(700, License.TYMP1K, Date16.NotSet));
            Assert.Equal((0, 0, 0, 0u, License.TYMP1K), (b700.p_scale, b700.i_scale, b700.d_scale, b700.counter, b700.modules));
            Assert.Equal(0u, new HIDReportConfig(Config(600, License.TYMP1K, Date16.NotSet)).modules);
        }

        [Fact]
        public void LicenceMaskNeedsEveryBit()
        {
            var config = new HIDReportConfig(Config(900, License.TYMP1K | License.PTA_4A, Date16.NotSet));
            // Every bit of the mask must be present; the second mask adds a bit the report lacks.
            Assert.True(config.IsLicenseSet(License.TYMP1K | License.PTA_4A));
            Assert.False(config.IsLicenseSet(License.TYMP1K | License.SW_COM));
        }

        [Fact]
        public void CalibrationExpiresOnlyWithAPastDate()
        {
            // An unset next date is not expired, a date before today is, and one two days ahead is
            // not. The checks use DateTime.Today, so they are relative to the run date.
            Assert.False(new HIDReportConfig(Config(900, 0, Date16.NotSet)).IsCalibrationExpired());
            Assert.True(new HIDReportConfig(Config(900, 0, DateTime.Today.AddDays(-1))).IsCalibrationExpired());
            Assert.False(new HIDReportConfig(Config(900, 0, DateTime.Today.AddDays(2))).IsCalibrationExpired());
        }

        /// <summary>
        /// Each row takes three bytes from offset 4: a 16-bit frequency, then one value byte. Byte
        /// 1 holds the table type.
        /// </summary>
        static HIDReportCaltab Table(char type, params (int freq, byte value)[] rows)
        {
            var raw = new byte[49];
            raw[1] = (byte)type;
            for (int i = 0; i < rows.Length; i++)
            {
                Put(raw, 4 + 3 * i, BitConverter.GetBytes((ushort)rows[i].freq));
                raw[6 + 3 * i] = rows[i].value;
            }
            return new HIDReportCaltab(raw);
        }

        [Fact]
        public void CaltabGivesSignedCorrectionsAndMaxLevels()
        {
            var caltab = Table('T', (1000, 0xF6), (2000, 5));
            // Values are signed tenths, so 0xF6 is -10 and gives -1.0. A frequency missing from
            // the table gives 0.
            Assert.Equal(new[] { -1.0, 0.5, 0 }, caltab.getCorrections(new ushort[] { 1000, 2000, 4000 }));
            // A table of type 'T' yields no max levels.
            Assert.Empty(caltab.MaxLevels());
            Assert.Empty(caltab.MaxLevels5());
            var maxlevels = Table('M', (500, 160), (1000, 10), (2000, 79));
            // The expected levels equal 60 + b / 4, so 10 gives 62.5 and 160 gives 100. MaxLevels5
            // rounds these down to multiples of 5, turning 79.75 into 75.
            Assert.Equal(new Dictionary<int, double> { [500] = 100, [1000] = 62.5, [2000] = 79.75 }, maxlevels.MaxLevels());
            Assert.Equal(new Dictionary<int, int> { [500] = 100, [1000] = 60, [2000] = 75 }, maxlevels.MaxLevels5());
            // A frequency missing from the table reads as 0.
            Assert.Equal(new[] { 62.5, 0 }, maxlevels.getMaxlevels(new ushort[] { 1000, 3000 }));
        }

        [Fact]
        public void OaeAndAudioReportsAreParsed()
        {
            // Each byte holds its own index, so a field's expected value shows which offset it is
            // read from.
            var raw = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
            raw[8] = 0xFF;
            var teoae = new TeoaeHIDReport(raw);
            // subbuf through peaks come from bytes 2 to 7. The waveform byte 0xFF at offset 8
            // reads as signed -1.
            Assert.Equal((2, 3, 4, 5, 6, 7, -1.0, -24), (teoae.subbuf, teoae.percent, teoae.artifact, teoae.stability, teoae.noise, teoae.peaks, teoae.waveform[0], teoae.peak_index[0]));
            raw[2] = 200; raw[3] = 120; raw[4] = 50; raw[5] = 0xF0; raw[21] = 0b101;
            var dpoae = new DpoaeHIDReport(raw);
            // Byte 5 (0xF0) reads signed as -16, and noise[0] equals 13 because its byte sits at
            // offset 13. The bar bytes 200 and 120 are expected as 0 and 100, not as their raw
            // values.
            Assert.Equal((0, 100, 50, -16, 13), (dpoae.dpoae_bar, dpoae.noise_bar, dpoae.progress_bar, dpoae.dpoae[0], dpoae.noise[0]));
            // pass takes the bits of byte 21 from the lowest up, so 0b101 marks entries 0 and 2.
            Assert.Equal(new[] { true, false, true, false, false, false, false, false }, dpoae.pass);
            // The byte at offset 2 decides the tone state: 1 is on, 0 is off.
            Assert.True(new AudioHIDReport(new byte[] { 0, 192, 1 }).toneOn);
            Assert.False(new AudioHIDReport(new byte[] { 0, 192, 0 }).toneOn);
        }
    }

    public class DateAndFrequencyTests
    {
        [Fact]
        public void Date16RoundTripsAndFallsBackToNotSet()
        {
            // The date packs the years since 1980 into the top 7 bits, the month into 4 and the
            // day into 5: 44 << 9 | 3 << 5 | 15 = 0x586F.
            Assert.Equal(0x586F, new DateTime(2024, 3, 15).ToDate16());
            Assert.Equal(new DateTime(2024, 3, 15), Date16.FromDate16(0x586F));
            Assert.Equal(0, Date16.NotSet.ToDate16());
            Assert.Equal(Date16.NotSet, Date16.FromDate16(0));
            // Month 13 is not a valid date, so decoding falls back to NotSet, as it does for zero.
            Assert.Equal(Date16.NotSet, Date16.FromDate16(13 << 5 | 1));
            // Seven year bits cover 1980 to 2107, so dates outside that range throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => new DateTime(1979, 12, 31).ToDate16());
            Assert.Throws<ArgumentOutOfRangeException>(() => new DateTime(2108, 1, 1).ToDate16());
        }

        [Fact]
        public void FreqsNameNoiseAndFormatTones()
        {
            Assert.True(Freqs.isNoise(Freqs.LPN));
            Assert.False(Freqs.isNoise(1000));
            // Noise codes get names, 1500 shortens to 1.5k, and passing false switches to labels
            // with a unit.
            Assert.Equal(new[] { "BBN", "HPN", "LPN", "500", "1.5k", "500 Hz", "2 kHz" }, new[] {
                Freqs.GetText(Freqs.BBN), Freqs.GetText(Freqs.HPN), Freqs.GetText(Freqs.LPN),
                Freqs.GetText(500), Freqs.GetText(1500), Freqs.GetText(500, false), Freqs.GetText(2000, false) });
        }
    }

    public class HidLinkTests
    {
        /// <summary>
        /// Expects false, so it holds only when no HID device with these IDs is attached.
        /// </summary>
        [Fact]
        public void ConnectFindsNoHidDeviceHere() => Assert.False(new DorveraDevice(IDs.USB_VID, IDs.PID_TYMP).Connect());
    }
}

/*
 * Runs one tympanometer session: it connects to the device, sweeps pressure to record each ear's
 * tympanogram, plays single reflex tones at that ear's peak pressure, supports a 2 ml cavity
 * calibration and writes the results to a PDF. Public methods only start or stop a step by sending
 * commands; the measurement then advances in Device_ReportReceived, which hands each report to
 * TympanometryStep or ReflexStep according to step. Results go to the EarData of measuringEar,
 * fixed when a step starts, while earIndex only chooses what the plots and texts show. The
 * protocol picked by ActivateProtocol supplies the pressures, rate and reflex stimuli, so it must
 * be set before any step runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Curvea.Core.Printing;
using Curvea.LocalDataStorage;
using Dorvera.CommunicationLayer;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using Xamarin.Forms;

namespace Curvea
{
    /// <summary>
    /// The app's core: drives the tympanometer in PlatformSpecificDevice.Device and keeps the session's
    /// measurements of both ears. Device events arrive on the UI thread and are handled there.
    /// </summary>
    public class MainBrain : INotifyPropertyChanged
    {
        /// <summary>
        /// With None, reports only feed the calibration readout; Tymp and Reflex pick the method
        /// that consumes each report.
        /// </summary>
        private enum Step { None, Tymp, Reflex }

        /// <summary>
        /// What one ear's session holds: its tympanogram, its results and its reflex results.
        /// </summary>
        private class EarData
        {
            /// <summary>
            /// SwitchEar puts this very LineSeries into tympPlotModel, so points added while
            /// measuring appear on the plot.
            /// </summary>
            public LineSeries Tympanogram = new LineSeries();
            /// <summary>
            /// Empty until a tympanogram finishes; Print reports an ear only if this or Reflexes
            /// holds something.
            /// </summary>
            public string TympResult = "";
            /// <summary>
            /// Pressure in daPa of the highest tympanogram point; it stays 0 until a tympanogram
            /// finishes, so an earlier reflex test is run at 0 daPa.
            /// </summary>
            public int PeakPressure;
            public List<string> Reflexes = new List<string>();
        }

        /// <summary>
        /// Index 0 is the left ear and 1 the right, matching ears, reflexPlotModels, earIndex and
        /// measuringEar.
        /// </summary>
        private static readonly string[] earNames = { "Left ear", "Right ear" };
        /// <summary>
        /// ReflexLevelMin is the floor of ReflexLevelDecrement, and ReflexLevelStep is the dB
        /// change per press.
        /// </summary>
        private const int ReflexLevelMin = 70;
        private const int ReflexLevelStep = 5;
        private const int CalibrationCavity = 2000; // µl

        /// <summary>
        /// Both protocols sweep from 200 to -400 daPa and differ only in the probe tone;
        /// StartStopMeasurement refuses the 1000 Hz one without a license.
        /// </summary>
        public List<ProtocolSettings> Protocols { get; } = new List<ProtocolSettings>
        {
            new ProtocolSettings { Name = "Tymp 226 Hz", ProbeToneFrequency = 226, StartPressure = 200, EndPressure = -400, Rate = 200, ReflexFrequencies = new[] { 500, 1000, 2000, 4000 }, ReflexLevel = 90 },
            new ProtocolSettings { Name = "Tymp 1000 Hz", ProbeToneFrequency = 1000, StartPressure = 200, EndPressure = -400, Rate = 200, ReflexFrequencies = new[] { 500, 1000, 2000, 4000 }, ReflexLevel = 90 },
        };

        /// <summary>
        /// Shows one ear's tympanogram at a time, while each ear's reflex plot keeps every reflex
        /// curve as its own series.
        /// </summary>
        public PlotModel tympPlotModel { get; } = NewPlot("Tympanogram", "daPa");
        public PlotModel[] reflexPlotModels { get; } = { NewPlot(earNames[0], "ms"), NewPlot(earNames[1], "ms") };

        public ObservableValue<int> MainViewIndex { get; } = new ObservableValue<int>();
        public ObservableValue<string> SessionComment { get; } = new ObservableValue<string>();
        public ObservableValue<string> StatusText { get; } = new ObservableValue<string>();
        public ObservableValue<string> TympResultText { get; } = new ObservableValue<string>();
        public ObservableValue<string> ReflexStimulusText { get; } = new ObservableValue<string>();

        public event PropertyChangedEventHandler PropertyChanged;

        private CurveaPatient patient = new CurveaPatient { DateOfBirth = DateTime.Today };
        public CurveaPatient currentPatient
        {
            get { return patient; }
            // Only replacing the whole object raises PropertyChanged; setting a field of the
            // current patient notifies nothing.
            set
            {
                patient = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(currentPatient)));
            }
        }

        private readonly IDorveraDevice device;
        private readonly EarData[] ears = { new EarData(), new EarData() };
        /// <summary>
        /// earIndex is the ear being shown and measuringEar the one receiving data, so switching
        /// ears mid-measurement does not redirect it.
        /// </summary>
        private int earIndex;
        private ProtocolSettings protocol;
        private HIDReportConfig config;
        private HIDReportCaltab caltab;
        /// <summary>
        /// Keyed by frequency in Hz; it stays null until a TYMP_DTA_MAXLEVEL report arrives, and
        /// ReflexLevelMax then uses 100.
        /// </summary>
        private Dictionary<int, int> maxLevels;
        /// <summary>
        /// Kept apart from StatusText so the status can return to the pump state after calibration.
        /// </summary>
        private string pumpText = "Pump not ready";

        private Step step = Step.None;
        private int measuringEar;
        /// <summary>
        /// sweeping is false while the pressure still moves to the start value; ecv is the
        /// admittance read on arrival there.
        /// </summary>
        private bool sweeping;
        private double ecv;

        private int reflexFrequencyIndex;
        private int reflexLevel;
        /// <summary>
        /// toneSent marks the tone command, toneStartTick the first report with the tone on, and
        /// reflexBaseline the admittance subtracted from the curve.
        /// </summary>
        private bool toneSent;
        private uint? toneStartTick;
        private double reflexBaseline;
        private LineSeries reflexSeries;

        /// <summary>
        /// While calibrating is set, every report shows its admittance in StatusText after
        /// calibrationText.
        /// </summary>
        private bool calibrating;
        private string calibrationText;

        public MainBrain()
        {
            // PlatformSpecificDevice.Device must already be set; MainActivity sets it before it
            // creates App.
            device = PlatformSpecificDevice.Device;
            device.Connected += Device_Connected;
            device.DisConnected += Device_DisConnected;
            device.ReportReceived += Device_ReportReceived;
            device.ConfigReportReceived += Device_ConfigReportReceived;
            device.CalibReportReceived += Device_CalibReportReceived;
            SwitchEar(0);
            ActivateProtocol(0);
            StatusText.val = "Looking for the nanoTymp";
            device.ConnectAndReTry();
        }

        /// <summary>
        /// The left axis is always in ml; the bottom one uses the given unit, daPa for the
        /// tympanogram and ms for reflexes.
        /// </summary>
        private static PlotModel NewPlot(string title, string xUnit)
        {
            var model = new PlotModel { Title = title };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = xUnit });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "ml" });
            return model;
        }

        /// <summary>
        /// Magnitude of the first complex probe tone sample, scaled: re 2457600 and im 3276800 have
        /// a magnitude of 4096000, which gives 1.00 ml.
        /// </summary>
        private static double Admittance(TympHIDReport report)
        {
            double re = report.probetone_re[0], im = report.probetone_im[0];
            return Math.Sqrt(re * re + im * im) / 4096000;
        }

        /// <summary>
        /// The config and calibration queries go out only after the pump has been initialised;
        /// their answers arrive later as reports.
        /// </summary>
        private async void Device_Connected()
        {
            StatusText.val = "Device connected, starting the pump";
            // initPump blocks up to 3 s, so it runs off the UI thread.
            var ready = await Task.Run(() => device.initPump());
            pumpText = ready ? "Pump ready" : "Pump not ready";
            StatusText.val = pumpText;
            device.SendCommand(Commands.TYMP_QUERY_CONFIG);
            device.SendCommand(Commands.TYMP_QUERY_CALTAB);
            device.SendCommand(Commands.TYMP_QUERY_MAXLEVELS);
        }

        /// <summary>
        /// With step None, later reports no longer advance a measurement; calibrating is left as it
        /// is.
        /// </summary>
        private void Device_DisConnected()
        {
            step = Step.None;
            pumpText = "Pump not ready";
            StatusText.val = "Device disconnected";
        }

        /// <summary>
        /// The next calibration date is updated first, so that both the status line and
        /// IsCalibrationExpired use it.
        /// </summary>
        private void Device_ConfigReportReceived(HIDReportConfig report)
        {
            config = report;
            config.updateNextCalDate(device);
            StatusText.val = string.Format("{0}; serial {1}, next calibration {2:yyyy-MM-dd}{3}", pumpText, config.serial,
                config.nextcaldate, config.IsCalibrationExpired() ? "; calibration expired" : "");
        }

        /// <summary>
        /// The calibration table and the maximum levels both arrive as HIDReportCaltab and are told
        /// apart by type.
        /// </summary>
        private void Device_CalibReportReceived(HIDReportCaltab report)
        {
            if (report.type == Commands.TYMP_DTA_MAXLEVEL)
                maxLevels = report.MaxLevels5();
            else
                caltab = report;
        }

        /// <summary>
        /// Admittance is computed once and shared by the calibration readout and the current step.
        /// </summary>
        private void Device_ReportReceived(TympHIDReport report)
        {
            var admittance = Admittance(report);
            if (calibrating)
                StatusText.val = string.Format("{0}: {1:0.00} ml", calibrationText, admittance);
            if (step == Step.Tymp)
                TympanometryStep(report, admittance);
            else if (step == Step.Reflex)
                ReflexStep(report, admittance);
        }

        /// <summary>
        /// Returns the pressure to 0 at the protocol's rate and leaves the probe tone unchanged.
        /// </summary>
        private void StopStep(string text)
        {
            step = Step.None;
            device.sendPressureCommand(0, protocol.Rate);
            StatusText.val = text;
        }

        /// <summary>
        /// One call both starts and stops: a running step, whether tympanometry or reflex, is
        /// stopped first.
        /// </summary>
        public void StartStopMeasurement()
        {
            if (step != Step.None)
            {
                StopStep("Measurement stopped");
                return;
            }
            if (!device.IsDeviceConnected)
            {
                StatusText.val = "No device connected";
                return;
            }
            // Before the config report arrives, config is null and counts as unlicensed.
            if (protocol.ProbeToneFrequency == 1000 && !(config?.IsLicenseSet(Dorvera.CommunicationLayer.License.TYMP1K) ?? false))
            {
                StatusText.val = "1000 Hz tympanometry is not licensed on this device";
                return;
            }
            // Clears the measured ear's old curve and result but keeps its reflexes.
            measuringEar = earIndex;
            ears[measuringEar].Tympanogram.Points.Clear();
            ears[measuringEar].TympResult = TympResultText.val = "";
            // Only the move to the start pressure is sent here; TympanometryStep begins the sweep
            // once that pressure is reached.
            sweeping = false;
            step = Step.Tymp;
            device.sendTonegenCommand(protocol.ProbeToneFrequency, false);
            device.sendPressureCommand(protocol.StartPressure, protocol.Rate);
            StatusText.val = "Tympanometry running";
        }

        /// <summary>
        /// Reports arriving before the pressure is within 2 daPa of the start (198 to 202 for a
        /// start of 200) are ignored; the first report inside that range sets the ECV, becomes a
        /// point at 0 ml and triggers the sweep command.
        /// </summary>
        private void TympanometryStep(TympHIDReport report, double admittance)
        {
            var ear = ears[measuringEar];
            if (!sweeping)
            {
                if (Math.Abs(report.pressure - protocol.StartPressure) > 2) return;
                sweeping = true;
                ecv = admittance;
                device.sendPressureCommand(protocol.EndPressure, protocol.Rate);
            }
            ear.Tympanogram.Points.Add(new DataPoint(report.pressure, admittance - ecv));
            tympPlotModel.InvalidatePlot(true);
            // The sweep ends at the first report within 2 daPa of the end, that is -398 to -402
            // for -400.
            if (Math.Abs(report.pressure - protocol.EndPressure) > 2) return;

            // The highest point wins, and among equal heights the earliest, since
            // OrderByDescending is stable; the int cast truncates, so -12.7 becomes -12.
            var peak = ear.Tympanogram.Points.OrderByDescending(p => p.Y).First();
            ear.PeakPressure = (int)peak.X;
            ear.TympResult = string.Format("ECV {0:0.00} ml, peak {1:0.00} ml at {2:0} daPa", ecv, peak.Y, peak.X);
            // If another ear is shown, its text stays, and SwitchEar shows this result later.
            if (measuringEar == earIndex)
                TympResultText.val = ear.TympResult;
            StopStep("Tympanogram done");
            // ObservableValue notifies only on change, so nothing is raised when view 0 is already
            // selected.
            MainViewIndex.val = 0;
        }

        /// <summary>
        /// Also needed after clearSessionData, because the plot would otherwise still hold the
        /// replaced series.
        /// </summary>
        public void SwitchEar(int index)
        {
            earIndex = index;
            tympPlotModel.Series.Clear();
            tympPlotModel.Series.Add(ears[index].Tympanogram);
            tympPlotModel.InvalidatePlot(true);
            TympResultText.val = ears[index].TympResult;
        }

        /// <summary>
        /// Resets the reflex stimulus to the protocol's first frequency and its level.
        /// </summary>
        public void ActivateProtocol(int index)
        {
            protocol = Protocols[index];
            reflexFrequencyIndex = 0;
            reflexLevel = protocol.ReflexLevel;
            ShowStimulus();
        }

        private int ReflexFrequency => protocol.ReflexFrequencies[reflexFrequencyIndex];

        /// <summary>
        /// Uses 100 dB while no maximum levels exist or the current frequency has none.
        /// </summary>
        private int ReflexLevelMax => maxLevels != null && maxLevels.TryGetValue(ReflexFrequency, out var max) ? max : 100;

        private void ShowStimulus()
        {
            ReflexStimulusText.val = string.Format("{0} {1} dB", Freqs.GetText(ReflexFrequency, false), reflexLevel);
        }

        private void StepReflexFrequency(int direction)
        {
            // The index is clamped, so stepping past either end stays there; the level is lowered
            // to the new maximum and not raised back: 100 dB moved to a 4000 Hz maximum of 90
            // gives 90 and stays 90 on return.
            reflexFrequencyIndex = Math.Max(0, Math.Min(protocol.ReflexFrequencies.Length - 1, reflexFrequencyIndex + direction));
            reflexLevel = Math.Min(reflexLevel, ReflexLevelMax);
            ShowStimulus();
        }

        public void ReflexFreqIncrement() => StepReflexFrequency(1);

        public void ReflexFreqDecrement() => StepReflexFrequency(-1);

        public void ReflexLevelIncrement()
        {
            // Rises by 5 dB up to the maximum: 90, 95, 100, then 100 again when the maximum is
            // 100.
            reflexLevel = Math.Min(reflexLevel + ReflexLevelStep, ReflexLevelMax);
            ShowStimulus();
        }

        public void ReflexLevelDecrement()
        {
            reflexLevel = Math.Max(reflexLevel - ReflexLevelStep, ReflexLevelMin);
            ShowStimulus();
        }

        /// <summary>
        /// Needs a connected device and no running step; the stimulus text titles the series and
        /// labels its result.
        /// </summary>
        public void ReflexSingleIntensity()
        {
            if (!device.IsDeviceConnected)
            {
                StatusText.val = "No device connected";
                return;
            }
            if (step != Step.None)
            {
                StatusText.val = "Wait until the measurement has ended";
                return;
            }
            measuringEar = earIndex;
            reflexSeries = new LineSeries { Title = ReflexStimulusText.val };
            toneSent = false;
            toneStartTick = null;
            step = Step.Reflex;
            device.sendPressureCommand(ears[measuringEar].PeakPressure, protocol.Rate);
            StatusText.val = "Reflex " + ReflexStimulusText.val;
        }

        /// <summary>
        /// Until the pressure is within 2 daPa of the ear's peak, reports are ignored; then the
        /// tone is sent exactly once.
        /// </summary>
        private void ReflexStep(TympHIDReport report, double admittance)
        {
            if (!toneSent)
            {
                if (Math.Abs(report.pressure - ears[measuringEar].PeakPressure) > 2) return;
                // The calibration table's correction for the frequency is added to the level, with
                // 0 used before any table arrives; the int cast truncates a fractional sum.
                var correction = caltab?.getCorrections(new[] { (ushort)ReflexFrequency })[0] ?? 0;
                device.sendReflexToneDurationCommand(1000, (int)(reflexLevel + correction), ReflexFrequency);
                toneSent = true;
                // The baseline follows the admittance until the device reports the tone on.
                reflexBaseline = admittance;
            }
            else if (report.reflex_on)
            {
                // X counts ticks from the first report with the tone on, so the curve starts at 0.
                if (toneStartTick == null) toneStartTick = report.tick;
                reflexSeries.Points.Add(new DataPoint(report.tick - toneStartTick.Value, admittance - reflexBaseline));
            }
            else if (toneStartTick == null)
            {
                reflexBaseline = admittance;
            }
            else
            {
                // Once the tone has ended, the change with the largest magnitude is kept with its
                // sign (0.01, -0.05 and 0.03 give -0.05); the series cannot be empty, since
                // setting toneStartTick added a point.
                var change = reflexSeries.Points.Select(p => p.Y).OrderByDescending(Math.Abs).First();
                var result = string.Format("{0}: {1:0.00} ml", reflexSeries.Title, change);
                ears[measuringEar].Reflexes.Add(result);
                reflexPlotModels[measuringEar].Series.Add(reflexSeries);
                reflexPlotModels[measuringEar].InvalidatePlot(true);
                step = Step.None;
                StatusText.val = "Reflex " + result;
                MainViewIndex.val = 1;
            }
        }

        /// <summary>
        /// Acts on the shown ear, which may differ from the ear of a running reflex test.
        /// </summary>
        public void ClearReflexes()
        {
            reflexPlotModels[earIndex].Series.Clear();
            reflexPlotModels[earIndex].InvalidatePlot(true);
            ears[earIndex].Reflexes.Clear();
        }

        /// <summary>
        /// Brings the pressure to 0 and turns the probe tone on, so the live readout shows the
        /// cavity's admittance.
        /// </summary>
        public void PrepareCalibrate()
        {
            step = Step.None;
            device.sendPressureCommand(0, protocol.Rate);
            device.sendTonegenCommand(protocol.ProbeToneFrequency, false);
            calibrationText = "Probe in the 2 ml cavity";
            calibrating = true;
        }

        public void Calibrate()
        {
            if (!device.IsDeviceConnected)
            {
                StatusText.val = "No device connected";
                return;
            }
            // Sends 2000 as a two-byte short in the machine's byte order (D0 07 on little-endian
            // devices); while calibrating stays set, later readouts carry the new label.
            device.SendCommand(Commands.TYMP_ADJUST_CAL, BitConverter.GetBytes((short)CalibrationCavity));
            calibrationText = "Adjusted to 2 ml";
            StatusText.val = calibrationText;
        }

        /// <summary>
        /// Leaves the pressure and the probe tone as they are.
        /// </summary>
        public void EndCalibrate()
        {
            calibrating = false;
            StatusText.val = pumpText;
        }

        public void Print()
        {
            var measured = Enumerable.Range(0, ears.Length).Where(i => ears[i].TympResult != "" || ears[i].Reflexes.Count > 0).ToList();
            if (measured.Count == 0)
            {
                StatusText.val = "Nothing to report: no ear was measured";
                return;
            }
            // Named after the time to the second and placed in the Personal folder.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                string.Format("Curvea_{0:yyyyMMdd_HHmmss}.pdf", DateTime.Now));
            var document = new PdfDocument();
            using (var gfx = XGraphics.FromPdfPage(document.AddPage()))
            {
                // OpenSans is found through the platform's font resolver, which MainActivity sets
                // to AssetFontResolver.
                var font = new XFont("OpenSans", 10);
                var bold = new XFont("OpenSans", 12, XFontStyle.Bold);
                // y is the next baseline; Line draws 50 pt from the left and moves down 16 pt.
                double y = 50;
                void Line(string text, XFont lineFont)
                {
                    gfx.DrawString(text ?? "", lineFont, XBrushes.Black, 50, y);
                    y += 16;
                }
                Line(StorageHelper.GetSoftwareNameVersion(false), bold);
                Line("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), font);
                Line(string.Format("Patient: {0} {1}, born {2:yyyy-MM-dd}", currentPatient.Firstname, currentPatient.Lastname, currentPatient.DateOfBirth), font);
                Line("Device serial: " + config?.serial, font);
                Line("Comment: " + SessionComment.val, font);
                foreach (var i in measured)
                {
                    // Each ear gets a 10 pt gap, its name, its result and a 300 by 120 box, plus
                    // 25 pt below the box for labels: after the header (y 50 to 130), the first
                    // box spans 172 to 292 and its reflexes start at 317.
                    y += 10;
                    Line(earNames[i], bold);
                    Line(ears[i].TympResult, font);
                    DrawTympanogram(gfx, ears[i].Tympanogram.Points, new XRect(50, y, 300, 120));
                    y += 145;
                    foreach (var reflex in ears[i].Reflexes)
                        Line("Reflex " + reflex, font);
                }
            }
            document.Save(path);
            // Uses the viewer that the platform registered with the DependencyService.
            DependencyService.Get<IReportViewer>().openPDF(path);
            StatusText.val = "Report written to " + path;
        }

        private static void DrawTympanogram(XGraphics gfx, List<DataPoint> points, XRect box)
        {
            gfx.DrawRectangle(XPens.Gray, box);
            // The frame is always drawn; with fewer than two points it stays empty.
            if (points.Count < 2) return;
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            // The Y range always includes 0 and reaches at least 0.1 ml, so a flat curve still has
            // height.
            double minY = Math.Min(0, points.Min(p => p.Y)), maxY = Math.Max(0.1, points.Max(p => p.Y));
            // With -400 to 200 daPa in a 300 pt box starting at 50, -100 daPa lands at x 200; with
            // 0 to 0.5 ml, 0.25 ml lands 60 pt above the bottom.
            var curve = points.Select(p => new XPoint(box.Left + (p.X - minX) / (maxX - minX) * box.Width,
                box.Bottom - (p.Y - minY) / (maxY - minY) * box.Height)).ToArray();
            gfx.DrawLines(XPens.Blue, curve);
            var small = new XFont("OpenSans", 7);
            gfx.DrawString(string.Format("{0:0} daPa", minX), small, XBrushes.Gray, box.Left, box.Bottom + 9);
            gfx.DrawString(string.Format("{0:0} daPa", maxX), small, XBrushes.Gray, box.Right - 35, box.Bottom + 9);
            gfx.DrawString(string.Format("{0:0.00} ml", maxY), small, XBrushes.Gray, box.Left + 2, box.Top + 9);
        }

        /// <summary>
        /// New EarData objects replace the old ones, so SwitchEar must follow to put the empty
        /// series into the plot and clear the result text.
        /// </summary>
        public void clearSessionData()
        {
            currentPatient = new CurveaPatient { DateOfBirth = DateTime.Today };
            SessionComment.val = "";
            for (int i = 0; i < ears.Length; i++)
            {
                ears[i] = new EarData();
                reflexPlotModels[i].Series.Clear();
                reflexPlotModels[i].InvalidatePlot(true);
            }
            SwitchEar(earIndex);
        }

        /// <summary>
        /// The pressure command goes out before Disconnect, while the device can still receive it.
        /// </summary>
        public void PrepareExit()
        {
            step = Step.None;
            calibrating = false;
            device.sendPressureCommand(0, protocol.Rate);
            device.Disconnect();
        }
    }
}

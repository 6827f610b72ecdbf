namespace Curvea
{
    /// <summary>
    /// One measurement protocol: probe tone in Hz, sweep in daPa and daPa/s, reflex stimuli in Hz and dB.
    /// </summary>
    public class ProtocolSettings
    {
        public string Name { get; set; }
        public int ProbeToneFrequency { get; set; }
        public int StartPressure { get; set; }
        public int EndPressure { get; set; }
        public int Rate { get; set; }
        public int[] ReflexFrequencies { get; set; }
        public int ReflexLevel { get; set; }
    }
}

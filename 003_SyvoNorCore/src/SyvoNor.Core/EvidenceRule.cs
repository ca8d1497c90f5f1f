/*
 * Holds two small carriers used by evidence records: a named measurement with its unit, and a
 * named rule verdict with a confidence grade and explanatory text.
 */
namespace SyvoNor.Core
{
    /// <summary>One named observation value with its unit.</summary>
    public sealed class EvidenceMetric
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Starts as NaN so an unset metric stays distinguishable from a real zero reading.
        /// </summary>
        public double Value { get; set; } = double.NaN;
        public string Unit { get; set; } = "";
        public EvidenceMetric() { }
        public EvidenceMetric(string name, double value, string unit) { Name = name; Value = value; Unit = unit; }
    }

    /// <summary>
    /// The journal analyzer adds one of these per brake grade, with Medium or None confidence.
    /// </summary>
    public sealed class EvidenceRule
    {
        public string Name { get; set; } = "";
        public EvidenceConfidence Grade { get; set; }
        public string Detail { get; set; } = "";
        public EvidenceRule() { }
        public EvidenceRule(string name, EvidenceConfidence grade, string detail) { Name = name; Grade = grade; Detail = detail; }
    }
}

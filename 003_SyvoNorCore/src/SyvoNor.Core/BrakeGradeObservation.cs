/*
 * Holds one graded braking observation as a plain mutable record: lap, session generation and
 * corner identifiers, the grade with its error and timings, and the reference it was judged
 * against. It has no behaviour of its own.
 */
using System;

namespace SyvoNor.Core
{
    public sealed class BrakeGradeObservation
    {
        public long FeedbackId { get; set; }
        public int LapNumber { get; set; }
        public int SessionGeneration { get; set; }
        public int CornerId { get; set; }
        public int OnsetIndex { get; set; }
        public BrakeGrade Grade { get; set; }
        public double ErrorM { get; set; }
        public double TargetS { get; set; }
        public double OnsetS { get; set; }
        public double WallTimeMs { get; set; }
        public DateTime RecordedUtc { get; set; }
        public DateTime ReferenceUtc { get; set; }
        public int ReferenceTimeMs { get; set; }
        /// <summary>
        /// The four string properties start empty rather than null, but any caller can still assign
        /// null.
        /// </summary>
        public string MessageKey { get; set; } = "";
        public string ReferenceKind { get; set; } = "";
        public string ReferenceSource { get; set; } = "";
        public string Text { get; set; } = "";
    }

}

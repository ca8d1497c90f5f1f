/*
 * Holds the inputs behind one message's evidence in a single mutable object: evidence windows, lap
 * and corner state, throttle and brake-technique status, string ids that default to empty, and
 * lap-confirmation counts.
 */
using System;

namespace SyvoNor.Core
{
    public sealed class MessageEvidenceInputs
    {
        public ProducerEvidenceWindows Windows; public DateTime RecordedUtc; public bool LapClean;
        public CornerMetricsSet Corners; public CornerStatus CornerStatus; public ThrottleStatus Throttle; public BrakeTechniqueStatus BrakeTechnique;
        public string SessionId = "", LapId = "", SourceLapId = "", LapExclusion = "";
        public string ContextId = "", ReferenceId = "", ReferenceSource = "";
        public int CornerLapsToConfirm = 1;
        public int BrakeTechniqueLapsToConfirm = 3;
    }

}

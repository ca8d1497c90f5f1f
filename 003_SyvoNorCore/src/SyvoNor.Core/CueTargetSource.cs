namespace SyvoNor.Core
{
    /// <summary>
    /// Where brake-cue targets come from. Each engine answers one scheduler's questions.
    /// </summary>
    public abstract class CueTargetSource
    {
        /// <summary>Wires this engine's listeners to the scheduler.</summary>
        public abstract void Attach(BrakeCueScheduler scheduler);
        public abstract ReferenceLap BuildCueReference(ReferenceRecord record);
    }
}

/*
 * Holds the services passed to analyzers in OnAttached. Every member is a plain settable property,
 * so any service stays null unless the builder assigns it.
 */
namespace SyvoNor.Core
{
    /// <summary>
    /// The services handed to analyzers when they are attached.
    /// </summary>
    public sealed class CoachServices
    {
        public WorkQueue Worker { get; set; }
        public ReferenceService References { get; set; }
        public FeedbackChannel Feedback { get; set; }
        public CueTargetSource CueTargets { get; set; }
        public FileStore Store { get; set; }
        public ProfileStore Profiles { get; set; }
        public CoachLog Log { get; set; }
        public StatusBoard Board { get; set; }
        public string PhysicsEra { get; set; }
        /// <summary>
        /// This is the only property with a default: new instances report "gt7" until it is
        /// overwritten.
        /// </summary>
        public string GameContext { get; set; } = "gt7";
    }
}

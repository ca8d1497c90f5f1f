/*
 * Declares the coach's logging sink with three severity levels, plus one shared instance whose
 * overrides ignore every message.
 */
namespace SyvoNor.Core
{
    /// <summary>
    /// Logging sink for the coach; <see cref="Null"/> discards everything.
    /// </summary>
    public abstract class CoachLog
    {
        public abstract void Info(string message);
        public abstract void Warn(string message);
        public abstract void Error(string message);

        /// <summary>
        /// NullCoachLog is private and nested, so this field is the only way to obtain a discarding
        /// log.
        /// </summary>
        public static readonly CoachLog Null = new NullCoachLog();

        private sealed class NullCoachLog : CoachLog
        {
            public override void Info(string message) { }
            public override void Warn(string message) { }
            public override void Error(string message) { }
        }
    }
}

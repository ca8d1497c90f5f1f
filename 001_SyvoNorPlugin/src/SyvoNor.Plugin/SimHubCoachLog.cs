using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>The coach's log, written to SimHub's own log with the plug-in's prefix.</summary>
    public sealed class SimHubCoachLog : CoachLog
    {
        private const string Prefix = "SyvoNor: ";

        public override void Info(string message) { SimHub.Logging.Current.Info(Prefix + message); }
        public override void Warn(string message) { SimHub.Logging.Current.Warn(Prefix + message); }
        public override void Error(string message) { SimHub.Logging.Current.Error(Prefix + message); }
    }
}

/*
 * Immutable snapshot of one coaching event, built internally, whose Lcd property formats it as a
 * single display line.
 */
using System;

namespace SyvoNor.Core
{
    /// <summary>One compact, current coaching-event for the repeated LCD.</summary>
    public sealed class DashboardCueEvent
    {
        internal DashboardCueEvent(string id, string context, int lap, int corner,
            int target, string text, string audio, string outcome, string detail, double age)
        {
            Id = id;
            Context = context;
            Lap = lap;
            Corner = corner;
            Target = target;
            Text = text;
            Audio = audio;
            Outcome = outcome;
            Detail = detail;
            AgeS = age;
        }

        public string Id { get; }
        public string Context { get; }
        public int Lap { get; }
        public int Corner { get; }
        public int Target { get; }
        public string Text { get; }
        public string Audio { get; }
        public string Outcome { get; }
        public string Detail { get; }
        public double AgeS { get; }

        public string Lcd
        {
            get
            {
                // Example: Corner 3, Outcome "late" and an empty Detail give "T3 LATE  " followed
                // by Text; a corner of zero or less shows "CUE" instead.
                string where = Corner > 0 ? "T" + Corner : "CUE";
                return where + " " + Outcome.ToUpperInvariant() + "  "
                    + (Detail.Length > 0 ? Detail : Text);
            }
        }
    }
}

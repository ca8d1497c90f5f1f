/*
 * Builds the text the sharing section shows for a shared reference. Check compares the reference's
 * track, car and physics version with the ones on screen and returns one headline, a match flag
 * and any warnings. Describe yields the reference's own description lines. Both read only from the
 * given ShareReferenceInfo and share no state, and a ShareCompatibility does not change after it
 * is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// Whether a shared reference fits the car, track and physics version on screen, and what it says about
    /// itself, in lines for the sharing section.
    /// </summary>
    public sealed class ShareCompatibility
    {
        private ShareCompatibility(string headline, bool matches, bool known, List<string> warnings)
        {
            Headline = headline;
            MatchesCurrent = matches;
            ContextKnown = known;
            Warnings = warnings.AsReadOnly();
        }

        public string Headline { get; private set; }
        public bool MatchesCurrent { get; private set; }
        /// <summary>False while the car or the track on screen is not known yet.</summary>
        public bool ContextKnown { get; private set; }
        public IEnumerable<string> Warnings { get; private set; }

        public static ShareCompatibility Check(ShareReferenceInfo info, string track, string car, string era)
        {
            // The context counts as known only when both values are non-empty and neither is the
            // Unknown value. Otherwise sameTrack and sameCar stay false, so MatchesCurrent is
            // false too.
            bool known = !string.IsNullOrEmpty(track) && !string.IsNullOrEmpty(car)
                         && track != TrackKey.Unknown.Value && car != CarIdentity.Unknown.Key;
            bool sameTrack = known && info.TrackKey == track;
            bool sameCar = known && info.CarKey == car;
            // The branches are checked in order. For example, a matching track with a different
            // car falls through to the last case, "For another car (name)."
            string headline = !known ? "The car and track you are on are not known yet, so SyvoNor cannot tell whether this reference fits."
                : sameTrack && sameCar ? "For the car and track you are on now."
                : !sameTrack && !sameCar ? "For another car and another track (" + info.CarName + " on " + info.TrackName + ")."
                : !sameTrack ? "For another track (" + info.TrackName + ")." : "For another car (" + info.CarName + ").";
            List<string> warnings = new List<string>();
            // A reference with no era always gets a warning. A differing era warns only when the
            // current era is given, so an empty current era adds no era warning.
            if (info.PhysicsEra.Length == 0)
                warnings.Add("It does not say which game physics version it was driven under.");
            else if (!string.IsNullOrEmpty(era) && info.PhysicsEra != era)
                warnings.Add("It was driven under physics version " + info.PhysicsEra + ", and the game is now on " + era + ": braking points may have moved.");
            return new ShareCompatibility(headline, sameTrack && sameCar, known, warnings);
        }

        /// <summary>
        /// Lines are produced lazily, so each enumeration reads info again.
        /// </summary>
        public static IEnumerable<string> Describe(ShareReferenceInfo info)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            yield return info.CarName + (info.CarMaker.Length > 0 ? " (" + info.CarMaker + ")" : "") + " on " + info.TrackName + ", " + info.LapTimeText + ".";
            // A "Captured" source kind takes precedence over IsComposite. The recorded date is
            // converted to local time before it is formatted.
            yield return (info.SourceKind == "Captured" ? "Captured from a replay" : info.IsComposite ? "Composite of own best segments" : "Own best lap")
                + (info.RecordedUtc.HasValue ? ", recorded " + info.RecordedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd", inv) : "")
                + (info.PhysicsEra.Length > 0 ? ", physics version " + info.PhysicsEra : "") + ".";
            // The singular form is used only for exactly 1, and 0 reads as "0 brake points".
            yield return info.BrakePoints.ToString(inv) + (info.BrakePoints == 1 ? " brake point, " : " brake points, ")
                + (info.HasTrace ? "with the lap trace." : "without the lap trace.");
            if (info.SharedBy.Length > 0) yield return "Shared by " + info.SharedBy + ".";
            if (info.Note.Length > 0) yield return "Note: " + info.Note;
            // Conditions follow the order of ShareConditionKeys.All, and keys absent from info are
            // skipped. "bop" is shown as "BoP", and any other key gets its first letter
            // uppercased, so "abc" becomes "Abc".
            foreach (string key in ShareConditionKeys.All)
            {
                ShareCondition c;
                if (!info.Conditions.TryGetValue(key, out c)) continue;
                yield return (key == "bop" ? "BoP" : char.ToUpperInvariant(key[0]) + key.Substring(1)) + ": " + c.Value
                    + (c.Basis == "declared" ? " (as the sender states it)" : " (as measured)");
            }
        }
    }
}

/*
 * Tracks onboarding progress. Completed and Skipped are stored through FileStore as a small
 * versioned binary record, while the beep, speech and cue heard flags live only in memory. Each
 * heard flag needs a Requested call followed by ConfirmHeard within 30 seconds. WaitingReason
 * explains, in priority order, why setup cannot finish. Finish checks the same telemetry and
 * alignment gates plus all three heard flags before it saves completion.
 */
using System;
using System.IO;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>Durable onboarding milestone; heard confirmations stay session-local.</summary>
    public sealed class SetupReadiness
    {
        /// <summary>
        /// The time each test sound was requested; default(DateTime) means no request is pending.
        /// </summary>
        private DateTime _beepRequest, _speechRequest, _cueRequest;
        private readonly FileStore _store;
        public bool Completed { get; private set; }
        public bool Skipped { get; private set; }
        public bool BeepHeard { get; private set; }
        public bool SpeechHeard { get; private set; }
        public bool CueHeard { get; private set; }

        public SetupReadiness(FileStore store)
        {
            _store = store;
            try
            {
                // The flags are loaded only when the magic string and version 1 match; otherwise
                // they stay false. A truncated file raises EndOfStreamException, an IOException,
                // and falls back the same way.
                using (var reader = new BinaryReader(store.OpenRead("setup/progress.bin")))
                    if (reader.ReadString() == "GTB-SETUP" && reader.ReadInt32() == 1)
                    { Completed = reader.ReadBoolean(); Skipped = reader.ReadBoolean(); }
            }
            catch (IOException) { /* first run or malformed progress */ }
        }

        public void Rerun() { Completed = Skipped = BeepHeard = SpeechHeard = CueHeard = false; Save(); }
        public void Skip() { Skipped = true; Save(); }
        public void AudioConfigurationChanged()
        {
            BeepHeard = SpeechHeard = CueHeard = false;
            // Clearing the request times too means a confirmation for a sound played on the old
            // audio route cannot count.
            _beepRequest = _speechRequest = _cueRequest = default(DateTime);
        }
        public void Requested(string kind, DateTime now)
        {
            // A new request clears that flag, so it must be confirmed again; an unknown kind
            // changes nothing.
            if (kind == "beep") { _beepRequest = now; BeepHeard = false; }
            else if (kind == "speech") { _speechRequest = now; SpeechHeard = false; }
            else if (kind == "cue") { _cueRequest = now; CueHeard = false; }
        }
        public bool ConfirmHeard(string kind, DateTime now)
        {
            DateTime request = kind == "beep" ? _beepRequest : kind == "speech" ? _speechRequest : _cueRequest;
            // For example, a request at 10:00:00 confirmed at 10:00:31 is 31 s old and fails, and
            // a confirmation dated before the request also fails.
            if (request == default(DateTime) || now < request || now - request > TimeSpan.FromSeconds(30)) return false;
            if (kind == "beep") BeepHeard = true;
            else if (kind == "speech") SpeechHeard = true;
            else if (kind == "cue") CueHeard = true;
            else return false;
            return true;
        }
        public string WaitingReason(CoachingSnapshot snapshot, PartialAttemptStatus partial, bool fresh)
        {
            if (!fresh || snapshot == null) return "Waiting for fresh game telemetry";
            if (snapshot.Session != SessionState.Driving) return "Return to driving; menu, replay and pause do not teach a reference";
            // The negated form also rejects NaN values, which fail every comparison.
            if (!(snapshot.DuplicateShare <= 0.5) || !(snapshot.EffectiveHz >= 20)) return "Telemetry is too slow or repeated for reliable coaching";
            // Checks run from the most basic gate to the most specific, so the first unmet
            // condition is the one reported.
            if (partial != null && partial.Armed) return partial.SessionLocal
                ? "Provisional cues on the observed segment; unknown identity remains session-local"
                : "Provisional cues on this compatible observed segment";
            if (snapshot.HasReference && snapshot.Status == CoachStatus.Armed) return "Compatible full reference aligned; confirm the next cue when you hear it";
            if (snapshot.HasReference) return "Waiting to align with the compatible reference";
            return partial?.WaitingReason
                ?? "Complete a clean full lap from the start line, or repeat a validated driving segment";
        }
        public bool Finish(CoachingSnapshot snapshot, PartialAttemptStatus partial, bool fresh)
        {
            // Repeats the gates of WaitingReason and adds all three heard flags. Either an armed
            // full reference or an armed partial attempt is enough.
            if (!fresh || snapshot == null || snapshot.Session != SessionState.Driving ||
                !(snapshot.DuplicateShare <= .5) || !(snapshot.EffectiveHz >= 20) ||
                !((snapshot.HasReference && snapshot.Status == CoachStatus.Armed) ||
                  (partial != null && partial.Armed)) ||
                !BeepHeard || !SpeechHeard || !CueHeard) return false;
            // Finishing clears an earlier Skip, so the stored record shows completion only.
            Completed = true;
            Skipped = false;
            Save();
            return true;
        }
        private void Save()
        {
            // Only the durable milestone survives restart. Tone/speech heard
            // flags describe the current audio route and Windows boot.
            _store.WriteAtomic("setup/progress.bin", stream =>
            {
                // leaveOpen is true, so the stream stays under FileStore's control. The field
                // order matches what the constructor reads back.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write("GTB-SETUP");
                    writer.Write(1);
                    writer.Write(Completed);
                    writer.Write(Skipped);
                }
            });
        }
    }
}

/*
 * Turns a recognised spoken phrase into a persona's wording. Render first adjusts the level
 * through EffectiveLevel, then asks Bodies for the candidate lines, picks one by seed modulo the
 * number of candidates, and passes it to the phrase's Compose. The catalogue is one static
 * dictionary that Build fills once, when the English field is initialised. Its keys are the
 * persona id and phrase id joined by Key. Bodies resolves the persona through VoicePersonas before
 * the lookup and reads only this English catalogue, whatever locale is passed.
 * PersonaFeedbackPlayer.Translate passes the message id as the seed, so a given message always
 * draws the same candidate.
 */
using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Each persona's <b>own wording</b> for the spoken phrases, kept apart from the phrases tests, logs
    /// and the confidence gate recognise.
    ///
    /// <para>
    /// This is an additive translation in front of speech. A phrase with no entry for a persona falls
    /// through to its shipped wording, so a missing string degrades to today's speech instead of to
    /// silence.
    /// </para>
    /// </summary>
    public static class PersonaPhraseBook
    {
        /// <summary>How many words a Balanced wording may add over the neutral phrase.</summary>
        public const int BalancedExtraWords = 4;

        /// <summary>How many words a High wording may add over the neutral phrase.</summary>
        public const int HighExtraWords = 6;

        /// <summary>
        /// The persona's wording for a phrase, or the shipped neutral wording where the persona has none.
        /// Pure: same inputs, same wording, no session state. The chosen level's body
        /// <b>replaces</b> the Balanced one; a persona without a High body keeps its Balanced wording at
        /// High.
        /// </summary>
        public static string Render(SpokenPhrase phrase, string personaId, string locale,
            PersonalityLevel level, long variantSeed, bool urgent)
        {
            // A null phrase yields an empty string rather than neutral text, because there is
            // nothing to fall back on. Style never passes null here, since it returns the spoken
            // text as soon as recognition fails.
            if (phrase == null) return "";
            // Translate in the player already applies EffectiveLevel before calling Style.
            // Applying it again here can only demote a level that is still High for an urgent
            // phrase.
            string[] bodies = Bodies(phrase.Id, personaId, locale, EffectiveLevel(level, urgent));
            // Off, an unknown persona and phrase pair, or an empty array all end here. In each
            // case speech falls back to the phrase's neutral wording instead of going silent.
            if (bodies == null || bodies.Length == 0) return phrase.NeutralText;

            // The line is a pure function of the seed, persona and level, so a rerun speaks the same words.
            long pick = variantSeed % bodies.Length;
            // In C# the % operator keeps the dividend's sign, so a negative seed gives a negative
            // remainder. With two bodies, seed -3 gives -3 % 2 = -1, which is shifted to 1, the
            // second body. Seed 7 gives 1 directly and seed 8 gives 0. After the shift, pick lies
            // between 0 and Length-1, so the cast to int cannot overflow.
            if (pick < 0) pick += bodies.Length;
            // The chosen body reaches Compose with any {amount} token still exactly as written in
            // the catalogue.
            return phrase.Compose(bodies[(int)pick]);
        }

        /// <summary>
        /// The level a phrase is styled at. An urgent phrase stays at
        /// <see cref="PersonalityLevel.Balanced"/> when the session is at High. Every non-urgent phrase
        /// keeps the chosen level.
        /// </summary>
        public static PersonalityLevel EffectiveLevel(PersonalityLevel level, bool urgent)
        {
            // The level is normalised first, so the comparison with High below sees the normalised
            // value.
            PersonalityLevel normalised = VoicePersonas.Normalize(level);
            // Only the pair urgent and High changes. Urgent at Balanced stays Balanced, non-urgent
            // at High stays High, and Off stays Off, so an urgent message never draws a High
            // flourish. The player's IsUrgent decides urgency from the priority and the
            // key-correction flag.
            return urgent && normalised == PersonalityLevel.High ? PersonalityLevel.Balanced : normalised;
        }

        /// <summary>
        /// The wording candidates for a phrase id at a persona and level. <c>null</c> where the persona
        /// has none, or where the level is Off; at High with no High body this is the Balanced one.
        /// </summary>
        public static string[] Bodies(string phraseId, string personaId, string locale,
            PersonalityLevel level)
        {
            // Bodies is public, so it normalises its own level instead of relying on Render having
            // done it.
            level = VoicePersonas.Normalize(level);
            // Off gives null, which Render turns into the neutral text.
            if (level == PersonalityLevel.Off) return null;

            VoicePersonas.ResolveLocale(locale);

            Wording wording;
            // The lookup uses the resolved persona's Id, not the raw argument, so whatever
            // VoicePersonas.Resolve maps an id or null to decides which catalogue row is read.
            // Only the English dictionary is consulted, whatever the locale. A pair with no entry
            // gives null.
            if (!English.TryGetValue(Key(VoicePersonas.Resolve(personaId).Id, phraseId), out wording)) return null;
            // High uses the High array only where one was added. For example, engineer with
            // brake.correct.later has none, so at High it returns the two Balanced lines. Balanced
            // returns the Balanced array.
            return level == PersonalityLevel.High && wording.High != null ? wording.High : wording.Balanced;
        }

        /// <summary>True where the persona carries its own <see cref="PersonalityLevel.High"/> wording.</summary>
        public static bool HasFlourish(string phraseId, string personaId)
        {
            // Unlike Bodies, this takes no level or locale and normalises nothing. It reports
            // whether the resolved persona's entry has a non-null High array, and gives false
            // where there is no entry at all.
            Wording wording;
            return English.TryGetValue(Key(VoicePersonas.Resolve(personaId).Id, phraseId), out wording)
                   && wording.High != null;
        }

        private static string Key(string personaId, string phraseId)
        {
            // Joins the two ids with a bar, so engineer and brake.grade.early become
            // engineer|brake.grade.early. Add and both lookups build keys through this one method,
            // which keeps stored and requested keys identical.
            return personaId + "|" + phraseId;
        }

        // ------------------------------------------------------------------ //
        // The catalogue: persona -> phrase id -> wording.
        // ------------------------------------------------------------------ //

        private static string[] V(params string[] bodies) { return bodies; }

        /// <summary>
        /// Runs from the initialiser of the English field. Each persona method adds its rows to the
        /// one shared dictionary, and the order of the three calls does not affect lookups.
        /// </summary>
        private static Dictionary<string, Wording> Build()
        {
            // Ordinal comparison makes keys case-sensitive, so Coach or BRO would not match the
            // lowercase persona ids used below.
            var t = new Dictionary<string, Wording>(StringComparer.Ordinal);
            Engineer(t);
            Coach(t);
            Bro(t);
            return t;
        }

        private static void Add(Dictionary<string, Wording> t, string persona, string phraseId,
            string[] balanced, string[] high = null)
        {
            // Dictionary.Add throws on a duplicate key. Repeating a persona and phrase pair
            // therefore fails while the static English field is being initialised, which surfaces
            // as a TypeInitializationException on first use of the class. Leaving high null keeps
            // the Balanced wording at High.
            t.Add(Key(persona, phraseId), new Wording { Balanced = balanced, High = high });
        }

        /// <summary>
        /// Highland Scottish engineer: dry, clipped and quietly humorous.
        /// </summary>
        private static void Engineer(Dictionary<string, Wording> t)
        {
            // Brake point grades and targets.
            Add(t, "engineer", "brake.grade.early",
                V("early, {amount}", "{amount} early"),
                V("early by {amount}, aye", "{amount} early. Noted."));
            Add(t, "engineer", "brake.grade.late",
                V("late, {amount}", "{amount} late"),
                V("{amount} late. Brave, that.", "late by {amount}, aye"));
            Add(t, "engineer", "brake.grade.missed",
                V("missed the brake point", "brake point missed"),
                V("missed the brake point. We'll call that a test.", "brake point missed, aye"));
            Add(t, "engineer", "brake.grade.good",
                V("good", "spot on"),
                V("spot on. Tidy.", "bang on the marker, good"));
            Add(t, "engineer", "brake.target.later",
                V("target {amount} later", "target moved {amount} later"),
                V("target moved {amount} later. You've earned it.", "moving the target {amount} later, aye"));
            Add(t, "engineer", "brake.target.earlier",
                V("target {amount} earlier", "target moved {amount} earlier"),
                V("target moved {amount} earlier. Build it back up.", "bringing the target {amount} earlier, aye"));

            // Corrections.
            Add(t, "engineer", "brake.correct.later",
                V("brake later, about {amount}", "you can brake later, about {amount}"));
            // The corrections down to corner.min-speed carry only Balanced wording, so they read
            // the same at High. The coach and bro rows follow the same pattern for these phrase
            // ids.
            Add(t, "engineer", "brake.correct.earlier",
                V("brake earlier, about {amount}", "brake earlier, aye, about {amount}"));
            Add(t, "engineer", "corner.entry-too-fast",
                V("too fast on entry, slow it earlier", "too fast on entry, aye, slow the car earlier"));
            Add(t, "engineer", "corner.min-speed",
                V("carry more speed to the apex, about {amount}", "more speed to the apex, about {amount}"));
            Add(t, "engineer", "corner.apex-later",
                V("apex later", "take a later apex"),
                V("take a later apex. Patience pays.", "apex later, aye. Let it come to you."));
            Add(t, "engineer", "corner.better",
                V("better, {amount}", "{amount} better"),
                V("{amount} better. That'll do nicely.", "better by {amount}. Tidy work."));

            // Throttle.
            Add(t, "engineer", "throttle.wheelspin",
                V("wheelspin on exit, squeeze the throttle", "wheelspin on exit, squeeze it on"));
            // Like wheelspin above and full-sooner below, this throttle correction has no High
            // body, so HasFlourish is false for it with every persona.
            Add(t, "engineer", "throttle.pickup-earlier",
                V("back on the throttle earlier, about {amount}", "throttle earlier, about {amount}"));
            Add(t, "engineer", "throttle.full-sooner",
                V("full throttle sooner", "get to full throttle sooner"));
            Add(t, "engineer", "throttle.tcs",
                V("traction control is cutting in, feed the throttle in", "traction control's cutting in, feed it in"),
                V("traction control's cutting in, feed the throttle in. Gently does it.",
                    "traction control is cutting in, aye. Feed the throttle in."));
            Add(t, "engineer", "throttle.smoother",
                V("smoother on the throttle", "smooth the throttle out"),
                V("smoother on the throttle. No stabbing at it.", "smooth the throttle out, aye. One clean push."));
            Add(t, "engineer", "throttle.commit",
                V("commit to the throttle", "commit to the throttle here"),
                V("commit to the throttle. No half measures.", "commit to the throttle, aye. Decide and go."));
            Add(t, "engineer", "throttle.reference-flat",
                V("the reference is flat here", "reference is flat here"),
                V("the reference is flat here. Food for thought.", "reference is flat here, aye. No lift."));

            // Pedal technique.
            Add(t, "engineer", "technique.front-lock",
                V("front lock-up, ease the first pressure", "front lock-up, ease off the first pressure"));
            // The two lock-up phrases have no High body either. The four technique phrases that
            // follow do.
            Add(t, "engineer", "technique.rear-lock",
                V("rear lock-up", "rear lock-up there"));
            Add(t, "engineer", "technique.hold-longer",
                V("hold the brake a little longer into the turn", "hold the brake a wee bit longer into the turn"),
                V("hold the brake a wee bit longer into the turn, aye",
                    "hold the brake a little longer into the turn. Trust it."));
            Add(t, "engineer", "technique.squeeze-harder",
                V("squeeze harder at the start", "squeeze harder at the start there"),
                V("squeeze harder at the start. Firm, not frantic.", "squeeze harder at the start, aye"));
            Add(t, "engineer", "technique.brake-harder",
                V("brake harder at the start", "brake harder at the start there"),
                V("brake harder at the start. The pedal can take it.", "brake harder at the start, aye"));
            Add(t, "engineer", "technique.release-earlier",
                V("release the brake earlier", "release the brake earlier there"),
                V("release the brake earlier, aye", "release the brake earlier. Less is more."));

            // Bests: a new best corner, by a margin, or a new best lap.
            Add(t, "engineer", "best.corner",
                V("new best", "that's a new best"),
                V("new best. Tidy.", "that's a new best, aye"));
            Add(t, "engineer", "best.corner-gain",
                V("new best, {amount}", "new best by {amount}"),
                V("new best by {amount}. That'll do nicely.", "new best, {amount}, aye"));
            // For every persona, this phrase is written as capitalised sentences, unlike the
            // lowercase fragments elsewhere in the catalogue.
            Add(t, "engineer", "reference.new-best-lap",
                V("New best lap, reference updated", "New best lap. Reference updated."),
                V("New best lap, reference updated. Good work.", "New best lap, aye. Reference updated."));
        }

        /// <summary>
        /// French coach: polite, formal, a little precious, in formal English rather than dialect spelling.
        /// </summary>
        private static void Coach(Dictionary<string, Wording> t)
        {
            // The coach rows cover the same phrase ids as the engineer's, with the same split
            // between phrases that have High wording and phrases that keep Balanced. Switching
            // persona therefore changes tone but not which phrases can gain a flourish.
            Add(t, "coach", "brake.grade.early",
                V("early by {amount}", "{amount} early"),
                V("early by {amount}. Patience, patience.", "{amount} early. We wait, yes?"));
            // Worked example: coach, brake.grade.late, Balanced, seed 4 gives 4 % 2 = 0, so the
            // result is "late by {amount}". At High with a non-urgent message and seed 5, it gives
            // 1, so "{amount} late. Attention." is composed.
            Add(t, "coach", "brake.grade.late",
                V("late by {amount}", "{amount} late"),
                V("late by {amount}. Too brave.", "{amount} late. Attention."));
            Add(t, "coach", "brake.grade.missed",
                V("you missed the brake point", "brake point missed"),
                V("you missed the brake point. It happens. Again.", "brake point missed. We reset, yes?"));
            Add(t, "coach", "brake.grade.good",
                V("good", "very good"),
                V("very good. Voilà.", "good, exactly like that"));
            Add(t, "coach", "brake.target.later",
                V("target {amount} later", "the target moves {amount} later"),
                V("target {amount} later. We progress.", "I move the target {amount} later. Bravo."));
            Add(t, "coach", "brake.target.earlier",
                V("target {amount} earlier", "the target moves {amount} earlier"),
                V("target {amount} earlier. First, precision.", "I move the target {amount} earlier. Calm."));
            Add(t, "coach", "brake.correct.later",
                V("brake later, about {amount}", "you brake later, about {amount}"));
            Add(t, "coach", "brake.correct.earlier",
                V("brake earlier, about {amount}", "you brake earlier, about {amount}"));
            Add(t, "coach", "corner.entry-too-fast",
                V("too fast on entry, slow the car earlier", "too fast on entry, you slow the car earlier"));
            Add(t, "coach", "corner.min-speed",
                V("carry more speed to the apex, about {amount}", "you carry more speed to the apex, about {amount}"));
            Add(t, "coach", "corner.apex-later",
                V("apex later", "a later apex"),
                V("a later apex. Patience.", "apex later. Precision, yes?"));
            Add(t, "coach", "corner.better",
                V("better, {amount}", "{amount} better"),
                V("{amount} better. Bravo.", "better by {amount}. Voilà, this is it."));
            Add(t, "coach", "throttle.wheelspin",
                V("wheelspin on exit, squeeze the throttle", "wheelspin on exit, you squeeze the throttle"));
            Add(t, "coach", "throttle.pickup-earlier",
                V("back on the throttle earlier, about {amount}", "you take the throttle earlier, about {amount}"));
            Add(t, "coach", "throttle.full-sooner",
                V("full throttle sooner", "you go to full throttle sooner"));
            // The first Balanced variant here matches the engineer's and the bro's first variant
            // word for word, so persona changes show up only in the second variant and the High
            // lines.
            Add(t, "coach", "throttle.tcs",
                V("traction control is cutting in, feed the throttle in",
                    "the traction control is cutting in, feed the throttle in"),
                V("the traction control is cutting in. Feed the throttle in, progressively.",
                    "traction control is cutting in, feed the throttle in. Doucement."));
            Add(t, "coach", "throttle.smoother",
                V("smoother on the throttle", "be smoother on the throttle"),
                V("be smoother on the throttle. One movement, yes?", "smoother on the throttle. Like silk."));
            Add(t, "coach", "throttle.commit",
                V("commit to the throttle", "you commit to the throttle"),
                V("commit to the throttle. Confidence, yes?", "commit to the throttle. Allez."));
            Add(t, "coach", "throttle.reference-flat",
                V("the reference is flat here", "here the reference is flat"),
                V("here the reference is flat. Think about it.", "the reference is flat here. No lift, yes?"));
            Add(t, "coach", "technique.front-lock",
                V("front lock-up, ease the first pressure", "front lock-up, you ease the first pressure"));
            Add(t, "coach", "technique.rear-lock",
                V("rear lock-up", "a rear lock-up"));
            Add(t, "coach", "technique.hold-longer",
                V("hold the brake a little longer into the turn", "you hold the brake a little longer into the turn"),
                V("hold the brake a little longer into the turn. Delicate, yes?",
                    "hold the brake a little longer into the turn. This is trail braking."));
            Add(t, "coach", "technique.squeeze-harder",
                V("squeeze harder at the start", "you squeeze harder at the start"),
                V("squeeze harder at the start. Firm and precise.", "squeeze harder at the start. With conviction, yes?"));
            Add(t, "coach", "technique.brake-harder",
                V("brake harder at the start", "you brake harder at the start"),
                V("brake harder at the start. With authority.", "brake harder at the start. Courage, yes?"));
            Add(t, "coach", "technique.release-earlier",
                V("release the brake earlier", "you release the brake earlier"),
                V("release the brake earlier. Let the car breathe.", "release the brake earlier. Gently, yes?"));
            Add(t, "coach", "best.corner",
                V("new best", "a new best"),
                V("a new best. Bravo.", "new best. Voilà."));
            Add(t, "coach", "best.corner-gain",
                V("new best, {amount}", "new best by {amount}"),
                V("new best by {amount}. Bravo.", "new best, {amount}. Très bien."));
            Add(t, "coach", "reference.new-best-lap",
                V("New best lap, reference updated", "New best lap. Reference updated."),
                V("New best lap, reference updated. Bravo.", "Voilà, new best lap. Reference updated."));
        }

        /// <summary>
        /// An English bro coach: casual in tone, but every instruction stays clear underneath: what was
        /// wrong, then what to change.
        /// </summary>
        private static void Bro(Dictionary<string, Wording> t)
        {
            // The bro rows again cover the same phrase ids and the same High split. Casual tags
            // such as bro are added around each instruction, while the instruction words stay
            // recognisable.
            Add(t, "bro", "brake.grade.early",
                V("{amount} early", "early, {amount}"),
                V("{amount} early, bro. No stress.", "early there, bro, {amount}"));
            Add(t, "bro", "brake.grade.late",
                V("{amount} late", "late, {amount}"),
                V("{amount} late, bro. Spicy.", "late there, bro, {amount}"));
            Add(t, "bro", "brake.grade.missed",
                V("missed the brake point", "missed that brake point, bro"),
                V("missed the brake point, bro. Shake it off.", "whoa, missed the brake point"));
            Add(t, "bro", "brake.grade.good",
                V("good", "nice"),
                V("nailed it, bro", "good one, bro. Clean."));
            Add(t, "bro", "brake.target.later",
                V("target {amount} later", "target's now {amount} later"),
                V("target {amount} later, bro. Levelling up.", "bumping the target {amount} later. Nice."));
            Add(t, "bro", "brake.target.earlier",
                V("target {amount} earlier", "target's now {amount} earlier"),
                V("target {amount} earlier, bro. All good.", "pulling the target {amount} earlier. No worries."));
            Add(t, "bro", "brake.correct.later",
                V("brake later, about {amount}", "brake later, bro, about {amount}"));
            Add(t, "bro", "brake.correct.earlier",
                V("brake earlier, about {amount}", "brake earlier, bro, about {amount}"));
            Add(t, "bro", "corner.entry-too-fast",
                V("too fast on entry, slow it down earlier", "too fast on entry, bro, slow the car earlier"));
            Add(t, "bro", "corner.min-speed",
                V("carry more speed to the apex, about {amount}", "more speed to the apex, bro, about {amount}"));
            // Unlike the correction phrases above it, apex-later has High wording for all three
            // personas, so an urgent message is held to its Balanced pair.
            Add(t, "bro", "corner.apex-later",
                V("apex later", "later apex"),
                V("later apex, bro. Let it come to you.", "apex later, bro. Easy does it."));
            Add(t, "bro", "corner.better",
                V("better, {amount}", "{amount} better"),
                V("{amount} better, bro. Love it.", "better by {amount}. That's the stuff."));
            Add(t, "bro", "throttle.wheelspin",
                V("wheelspin on exit, squeeze the throttle", "wheelspin on exit, bro, squeeze the throttle"));
            Add(t, "bro", "throttle.pickup-earlier",
                V("back on the throttle earlier, about {amount}", "on the throttle earlier, bro, about {amount}"));
            Add(t, "bro", "throttle.full-sooner",
                V("full throttle sooner", "full throttle sooner, bro"));
            Add(t, "bro", "throttle.tcs",
                V("traction control is cutting in, feed the throttle in", "traction control's kicking in, feed the throttle in"),
                V("traction control's kicking in, bro. Feed the throttle in.",
                    "traction control is cutting in, feed the throttle in. Easy, easy."));
            Add(t, "bro", "throttle.smoother",
                V("smoother on the throttle", "smooth out the throttle"),
                V("smoother on the throttle, bro. Nice and easy.", "smooth out the throttle. No rush."));
            Add(t, "bro", "throttle.commit",
                V("commit to the throttle", "commit to the throttle, bro"),
                V("commit to the throttle, bro. You've got this.", "commit to the throttle. No second guessing."));
            Add(t, "bro", "throttle.reference-flat",
                V("the reference is flat here", "reference is flat here, bro"),
                V("the reference is flat here, bro. Just saying.", "reference is flat here. No lift at all."));
            Add(t, "bro", "technique.front-lock",
                V("front lock-up, ease the first pressure", "front lock-up, bro, ease the first pressure"));
            Add(t, "bro", "technique.rear-lock",
                V("rear lock-up", "rear lock-up, bro"));
            Add(t, "bro", "technique.hold-longer",
                V("hold the brake a little longer into the turn", "hold the brake a little longer into the turn, bro"),
                V("hold the brake a little longer into the turn, bro. Nice and smooth.",
                    "hold the brake a little longer into the turn. You've got time."));
            Add(t, "bro", "technique.squeeze-harder",
                V("squeeze harder at the start", "squeeze harder at the start, bro"),
                V("squeeze harder at the start, bro. Lean on it.", "squeeze harder at the start. Don't be shy."));
            Add(t, "bro", "technique.brake-harder",
                V("brake harder at the start", "brake harder at the start, bro"),
                V("brake harder at the start, bro. Don't hold back.", "brake harder at the start. Really lean on it."));
            Add(t, "bro", "technique.release-earlier",
                V("release the brake earlier", "release the brake earlier, bro"),
                V("release the brake earlier, bro. Let it roll.", "release the brake earlier. Free it up."));
            Add(t, "bro", "best.corner",
                V("new best", "new best, bro"),
                V("new best, bro. Let's go.", "boom, new best"));
            Add(t, "bro", "best.corner-gain",
                V("new best, {amount}", "new best by {amount}"),
                V("new best by {amount}, bro. Let's go.", "boom, new best, {amount}"));
            // This is the last row of the catalogue. Build then returns three personas of 28
            // phrase ids each, 84 keys in all.
            Add(t, "bro", "reference.new-best-lap",
                V("New best lap, reference updated", "New best lap. Reference updated."),
                V("New best lap, bro. Reference updated.", "Boom, new best lap. Reference updated."));
        }

        /// <summary>
        /// Nothing shown writes to this dictionary after Build returns. Bodies and HasFlourish only
        /// read it.
        /// </summary>
        private static readonly Dictionary<string, Wording> English = Build();

        /// <summary>
        /// One catalogue row. Bodies prefers High over Balanced only when High is non-null, and
        /// Render indexes into whichever array it receives.
        /// </summary>
        private sealed class Wording
        {
            /// <summary>The Balanced variants. Always present for a styled phrase.</summary>
            public string[] Balanced;

            /// <summary>The High wording. Null where the level keeps this persona's Balanced line.</summary>
            public string[] High;
        }
    }
}

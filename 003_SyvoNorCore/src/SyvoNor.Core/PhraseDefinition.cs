using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// The unit of a phrase decides how its integer Amount is written. Tenths amounts are stored as
    /// tenths, not seconds.
    /// </summary>
    public enum PhraseUnit
    {
        None,     // fixed sentence, no amount
        Metres,   // the amount is whole metres
        Tenths,   // the amount is whole tenths of a second
        Kmh       // the amount is whole kilometres an hour
    }

    /// <summary>
    /// One entry of the fixed phrase set. Only PhraseContract builds these because the constructor
    /// is internal.
    /// </summary>
    public sealed class PhraseDefinition
    {
        internal PhraseDefinition(String id, String source, String neutralBody, PhraseUnit unit,
                                  bool needsTarget, String[] keywords)
        {
            Id = id;
            Source = source;
            NeutralBody = neutralBody;
            Unit = unit;
            NeedsTarget = needsTarget;
            Keywords = keywords;
        }

        public String Id { get; private set; }
        public String Source { get; private set; }
        public String NeutralBody { get; private set; }
        public PhraseUnit Unit { get; private set; }
        public bool NeedsTarget { get; private set; }

        // Content words of this sentence, never a number.
        public String[] Keywords { get; private set; }

        // True when the saying varies: it names a target or carries a numeric amount.
        public bool IsDynamic
        {
            get { return NeedsTarget || Unit != PhraseUnit.None; }
        }
    }

    // One concrete saying: a contract phrase, its nouns and amount, with the exact text it speaks.
    public sealed class SpokenPhrase
    {
        /// <summary>
        /// Built only through PhraseContract.Create, which checks the target and amount against the
        /// definition, or through Recognize, which re-checks by composing the text again.
        /// </summary>
        internal SpokenPhrase(PhraseDefinition definition, PhraseTarget target, int targetNumber, int amount)
        {
            Definition = definition;
            Target = target;
            TargetNumber = targetNumber;
            Amount = amount;
        }

        public PhraseDefinition Definition { get; private set; }
        public String Id { get { return Definition.Id; } }
        public PhraseTarget Target { get; private set; }
        public int TargetNumber { get; private set; }
        public int Amount { get; private set; }

        // "Turn 7" / "Brake point 3" / "4 corners" / "" from the target slots.
        public String TargetText
        {
            get
            {
                switch (Target)
                {
                    case PhraseTarget.Corner: return PhraseBook.Corner(TargetNumber);
                    // TargetNumber is 1-based here, but BrakePoint takes a 0-based index, hence
                    // the -1. TargetNumber 3 gives "Brake point 3".
                    case PhraseTarget.BrakePoint: return PhraseBook.BrakePoint(TargetNumber - 1);
                    case PhraseTarget.CornerCount: return PhraseBook.Number(TargetNumber) + " corners";
                    default: return "";
                }
            }
        }

        // "12 metres" / "5 tenths" / "1 second 5" / "58 kilometres an hour" / "" from the amount.
        public String AmountText
        {
            get
            {
                switch (Definition.Unit)
                {
                    case PhraseUnit.Metres: return PhraseBook.Metres(Amount);
                    // Amount is in tenths and Tenths expects seconds, so 15 becomes 1.5 s, which
                    // is spoken as "1 second 5".
                    case PhraseUnit.Tenths: return PhraseBook.Tenths(Amount / 10.0);
                    case PhraseUnit.Kmh: return PhraseBook.Kmh(Amount);
                    default: return "";
                }
            }
        }

        // The phrase body with its amount slot filled, joined after the target (comma + space,
        // empties dropped).
        public String Compose(String body)
        {
            // A null body counts as empty. Every amount token is replaced, and a body without the
            // token ignores AmountText.
            String filled = (body ?? "").Replace(PhraseContract.AmountToken, AmountText);
            return PhraseBook.Join(TargetText, filled);
        }

        // The neutral words for this saying.
        public String NeutralText { get { return Compose(Definition.NeutralBody); } }
    }
}

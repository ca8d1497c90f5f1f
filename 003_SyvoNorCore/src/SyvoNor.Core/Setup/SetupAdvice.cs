namespace SyvoNor.Core
{
    /// <summary>One setup suggestion: a rule chosen for a merged symptom, and where it
    /// stands (proposed, being verified, awaiting a revert).</summary>
    public sealed class SetupAdvice
    {
        internal SetupAdvice(string id, string text, string spoken, SetupRule rule, AdviceStatus status,
                             AdviceConfidence confidence, SymptomObservation symptom)
        {
            Id = id;
            Text = text ?? "";
            Spoken = spoken ?? "";
            Rule = rule;
            Status = status;
            Confidence = confidence;
            Symptom = symptom;
        }

        public string Id { get; }
        public string Text { get; }
        /// <summary>The sentence the TTS says for it.</summary>
        internal string Spoken { get; }
        public SetupRule Rule { get; }
        public AdviceStatus Status { get; }
        public AdviceConfidence Confidence { get; }
        /// <summary>The merged observation the advice answers; null for a change resumed
        /// from the journal.</summary>
        public SymptomObservation Symptom { get; }

        internal SetupAdvice With(AdviceStatus status)
        {
            return new SetupAdvice(Id, Text, Spoken, Rule, status, Confidence, Symptom);
        }
    }
}

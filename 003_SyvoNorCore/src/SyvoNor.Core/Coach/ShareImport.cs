using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// An imported gold reference as the index declares it.
    /// </summary>
    public sealed class ImportedReference
    {
        /// <summary>Index states: <see cref="StateActive"/> and <see cref="StateReplaced"/>.</summary>
        public const string StateActive = "active";
        public const string StateReplaced = "replaced";

        internal ImportedReference(string id, string state, DateTime importedUtc,
                                   string replacedBy, ShareReferenceInfo info)
        {
            Id = id;
            State = state;
            ImportedUtc = importedUtc;
            ReplacedBy = replacedBy ?? "";
            Info = info;
        }

        public string Id { get; }
        public string State { get; }
        public DateTime ImportedUtc { get; }
        /// <summary>The Id that supersedes this one once replaced; empty otherwise.</summary>
        public string ReplacedBy { get; }
        public ShareReferenceInfo Info { get; }
        public bool IsReplaced { get { return State == StateReplaced; } }
    }

    /// <summary>
    /// The per-entry outcome of one share import, or the error that stopped it.
    /// </summary>
    public sealed class ShareImportResult
    {
        internal ShareImportResult(string error, List<ShareImportItemResult> items)
        {
            Error = error ?? "";
            Items = items ?? new List<ShareImportItemResult>();
        }

        /// <summary>True when no error was reported.</summary>
        public bool Ok { get { return Error.Length == 0; } }
        public string Error { get; }
        public IList<ShareImportItemResult> Items { get; }
    }

    /// <summary>The outcome of one selected entry: where it landed plus what it declares.</summary>
    public sealed class ShareImportItemResult
    {
        internal ShareImportItemResult(int entryIndex, ShareImportOutcome outcome,
                                       ImportedReference reference)
        {
            EntryIndex = entryIndex;
            Outcome = outcome;
            Reference = reference;
        }

        public int EntryIndex { get; }
        public ShareImportOutcome Outcome { get; }
        /// <summary>The index entry this selection resolved to.</summary>
        public ImportedReference Reference { get; }
    }

    /// <summary>One operator selection: which document entry to import and, optionally, which
    /// indexed reference the newcomer replaces.</summary>
    public sealed class ShareImportSelection
    {
        public ShareImportSelection(int entryIndex, string replaceId = null)
        {
            EntryIndex = entryIndex;
            ReplaceId = replaceId ?? "";
        }

        public int EntryIndex { get; }
        public string ReplaceId { get; }
    }
}

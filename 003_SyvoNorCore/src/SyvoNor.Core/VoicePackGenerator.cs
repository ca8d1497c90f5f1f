using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// Which sentences of a catalog already have a clip and which still need one.
    /// </summary>
    public sealed class GenerationPlan
    {
        public GenerationPlan(IList<VoiceSentence> sentences, IList<VoiceSentence> missing, int existing)
        { Sentences = sentences; Missing = missing; Existing = existing; }

        public IList<VoiceSentence> Sentences { get; private set; }
        public IList<VoiceSentence> Missing { get; private set; }
        public int Existing { get; private set; }

        public long MissingCharacters
        {
            get { long n = 0; foreach (VoiceSentence sentence in Missing) n += sentence.Text.Length; return n; }
        }
    }

    public sealed class GenerationResult
    {
        public int Generated;
        public int Skipped;
        public int Failed;
        public int ProviderCalls;
        public long CharactersRequested;
        public string StoppedBecause = "";
        public readonly List<string> Errors = new List<string>();
    }

    /// <summary>
    /// Turns an enumerated catalog into finished clips: skips what is already on disk, asks the provider
    /// for the rest, saves a checkpoint manifest as it goes and writes the final one, so a run that is
    /// stopped or capped can be resumed without paying for the same sentence twice.
    /// </summary>
    public sealed class VoicePackGenerator
    {
        /// <summary>
        /// The rate the pack ships at; the provider is asked for pcm_24000, so the clip is taken from
        /// its response as is.
        /// </summary>
        public const int OutputRate = 24000;

        /// <summary>How many generated clips pass between checkpoint rewrites of the manifest.</summary>
        private const int ManifestEvery = 20;

        /// <summary>A run stops after this many provider failures in a row.</summary>
        private const int MaxConsecutiveFailures = 5;

        private readonly FileStore _folder;
        private readonly string _persona;
        private readonly string _locale;
        private readonly VoiceSynthesisSettings _settings;
        private readonly string _packVersion;
        private readonly string _licence;
        private readonly string _source;
        private readonly Dictionary<string, ClipInfo> _known = new Dictionary<string, ClipInfo>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _recordedHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        private bool _readManifest;

        /// <param name="folder">The folder the pack's clips and manifest are written to.</param>
        public VoicePackGenerator(FileStore folder, string personaId, string locale, VoiceSynthesisSettings settings,
            string packVersion, string licence, string source)
        {
            _folder = folder ?? throw new ArgumentNullException("folder");
            // An unknown persona would write its clips and its manifest under a name no player loads.
            if (!VoicePersonas.IsKnown(personaId))
                throw new ArgumentException("unknown persona " + personaId, "personaId");
            if (settings == null) throw new ArgumentNullException("settings");
            if (PcmAudio.RateOfFormat(settings.OutputFormat) != OutputRate)
                throw new ArgumentException("the output format " + settings.OutputFormat
                    + " is not raw 16-bit PCM (use a pcm_<rate> format, for example pcm_24000)", "settings");
            if (!settings.IsComplete)
                throw new ArgumentException("the voice settings are incomplete (a voice id and a model are required)", "settings");
            if (string.IsNullOrWhiteSpace(licence)) throw new ArgumentException("a licence statement is required", "licence");
            _persona = VoicePersonas.Resolve(personaId).Id;
            _locale = VoicePersonas.ResolveLocale(locale);
            _settings = settings;
            _packVersion = string.IsNullOrWhiteSpace(packVersion) ? "0.0.0" : packVersion.Trim();
            _licence = Clean(licence);
            _source = Clean(string.IsNullOrWhiteSpace(source) ? "ElevenLabs text to speech, model " + settings.ModelId : source);
        }

        public string Persona { get { return _persona; } }

        /// <summary>The manifest's path inside the voice folder.</summary>
        public string ManifestPath { get { return "voicepack.txt"; } }

        /// <summary>The path a sentence's clip is saved at.</summary>
        public static string ClipPath(string key) { return "clips/" + key + "-" + OutputRate.ToString(CultureInfo.InvariantCulture) + ".wav"; }

        /// <summary>Which sentences already have a clip, so they are not asked for twice.</summary>
        public GenerationPlan Plan(IList<VoiceSentence> sentences)
        {
            ReadRecordedHashes();
            var missing = new List<VoiceSentence>();
            int existing = 0;
            using (SHA256 sha = SHA256.Create())
            {
                foreach (VoiceSentence sentence in sentences)
                {
                    ClipInfo found;
                    if (TryLoad(sha, _settings.KeyFor(_persona, sentence.Text), out found)) existing++;
                    else missing.Add(sentence);
                }
            }
            return new GenerationPlan(sentences, missing, existing);
        }

        /// <summary>
        /// Writes every missing clip, stops early when the cap is reached (0 means no cap) or the
        /// provider keeps failing, and reports progress once per generated clip.
        /// </summary>
        /// <param name="progress">Called on the generating thread after each generated clip.</param>
        public GenerationResult Run(IList<VoiceSentence> sentences, IClipSynthesizer synthesizer, int maxClips,
            Action<string> progress, Action<int> sleepSeconds)
        {
            return Run(sentences, synthesizer, maxClips, progress, sleepSeconds, null);
        }

        /// <summary>Runs with a durable provider allowance shared across resumptions.</summary>
        public GenerationResult Run(IList<VoiceSentence> sentences, IClipSynthesizer synthesizer, int maxClips,
            Action<string> progress, Action<int> sleepSeconds, PersistentProviderBudget budget)
        {
            var result = new GenerationResult();
            GenerationPlan plan = Plan(sentences);
            result.Skipped = plan.Existing;
            int consecutiveFailures = 0;
            int sinceManifest = 0;
            using (SHA256 sha = SHA256.Create())
            {
                foreach (VoiceSentence sentence in plan.Missing)
                {
                    if (maxClips > 0 && result.Generated >= maxClips) break;
                    string key = _settings.KeyFor(_persona, sentence.Text);
                    string refusal;
                    if (budget != null && !budget.TryReserve(key, sentence.Text.Length, out refusal))
                    {
                        result.StoppedBecause = refusal;
                        break;
                    }

                    byte[] audio = null;
                    ClipSynthesisException failure = null;
                    result.ProviderCalls++;
                    result.CharactersRequested += sentence.Text.Length;
                    try { audio = synthesizer.Synthesize(sentence.Text, _settings); }
                    catch (ClipSynthesisException e)
                    {
                        failure = e;
                        if (budget != null) budget.Failed(e.Failure);
                    }
                    catch (Exception e)
                    {
                        if (budget != null) budget.Failed(SynthesisFailure.Other);
                        result.Failed++;
                        result.StoppedBecause = "provider outcome unknown; manual reconciliation required";
                        break;
                    }

                    if (audio == null)
                    {
                        result.Failed++;
                        result.Errors.Add("'" + sentence.Text + "': " + (failure == null ? "no audio" : failure.Message));
                        if (budget != null || (failure != null && (failure.IsFatal || failure.Failure == SynthesisFailure.RateLimited || failure.Failure == SynthesisFailure.Network)))
                        {
                            if (budget != null && failure == null) budget.Failed(SynthesisFailure.Other);
                            result.StoppedBecause = failure == null ? "provider request failed; manual reconciliation required" : failure.Message;
                            break;
                        }
                        consecutiveFailures++;
                        if (consecutiveFailures >= MaxConsecutiveFailures)
                        {
                            result.StoppedBecause = MaxConsecutiveFailures.ToString(CultureInfo.InvariantCulture) + " failures in a row";
                            break;
                        }
                        continue;
                    }
                    consecutiveFailures = 0;
                    if (PcmAudio.RateOfFormat(_settings.OutputFormat) == 0)
                    {
                        result.StoppedBecause = "the output format " + _settings.OutputFormat + " is not raw 16-bit PCM";
                        break;
                    }
                    // Stored as is: the provider already returns samples at the output rate.
                    byte[] pcm = audio;
                    if (pcm.Length == 0 || pcm.Length % 2 != 0)
                    {
                        if (budget != null) budget.Failed(SynthesisFailure.Other);
                        result.Failed++;
                        result.StoppedBecause = "the provider returned incomplete PCM samples";
                        break;
                    }
                    if (budget != null) budget.Returned(key, audio);
                    byte[] wav = PcmAudio.ToWav(pcm, OutputRate);
                    string path = ClipPath(key);
                    // Written before the loop moves on, and its hash is taken from what was written:
                    // an interrupted run then resumes at the next sentence rather than this one, and the
                    // manifest never lists a clip that does not match the file it points at.
                    _folder.WriteAtomic(path, delegate(Stream stream) { stream.Write(wav, 0, wav.Length); });
                    _known[key] = new ClipInfo { Sha256 = Hex(sha.ComputeHash(wav)), DurationMs = pcm.Length / (OutputRate * 2 / 1000.0) };
                    result.Generated++;
                    if (progress != null) progress("generated " + result.Generated.ToString(CultureInfo.InvariantCulture)
                        + "/" + plan.Missing.Count.ToString(CultureInfo.InvariantCulture) + ": " + sentence.Text);
                    if (++sinceManifest >= ManifestEvery)
                    {
                        WriteManifest(sentences, sha);
                        sinceManifest = 0;
                    }
                }
                WriteManifest(sentences, sha);
            }
            return result;
        }

        /// <summary>
        /// Rewrites the manifest from the clips already on disk, without asking the provider.
        /// </summary>
        public void RefreshManifest(IList<VoiceSentence> sentences)
        {
            ReadRecordedHashes();
            using (SHA256 sha = SHA256.Create()) WriteManifest(sentences, sha);
        }

        private void WriteManifest(IList<VoiceSentence> sentences, SHA256 sha)
        {
            var text = new StringBuilder();
            text.Append("# SyvoNor voice pack, written by the voice generation tool. ")
                .Append("One provider call per sentence; see the generation settings below.\n");
            text.Append("format=1\n");
            text.Append("pack=").Append(_persona).Append('-').Append(_locale).Append('\n');
            text.Append("version=").Append(_packVersion).Append('\n');
            text.Append("persona=").Append(_persona).Append('\n');
            text.Append("locale=").Append(_locale).Append('\n');
            text.Append("sample-rate=").Append(OutputRate.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("bits=16\nchannels=1\n");
            text.Append("voice=").Append(_settings.VoiceId).Append('\n');
            text.Append("source=").Append(_source).Append('\n');
            text.Append("licence=").Append(_licence).Append('\n');
            text.Append("settings=").Append(_settings.Identity).Append('\n');
            foreach (VoiceSentence sentence in sentences)
            {
                string key = _settings.KeyFor(_persona, sentence.Text);
                ClipInfo info;
                if (!TryLoad(sha, key, out info)) continue;
                text.Append("clip\t").Append(sentence.PhraseId).Append('\t').Append(Level(sentence.Level)).Append('\t')
                    .Append(sentence.Variant.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(ClipPath(key)).Append('\t')
                    .Append(info.Sha256).Append('\t').Append(info.DurationMs.ToString("0.#", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(sentence.Text).Append('\n');
            }
            byte[] bytes = new UTF8Encoding(false).GetBytes(text.ToString());
            _folder.WriteAtomic(ManifestPath, delegate(Stream stream) { stream.Write(bytes, 0, bytes.Length); });
        }

        private sealed class ClipInfo { public string Sha256; public double DurationMs; }

        private bool TryLoad(SHA256 sha, string key, out ClipInfo info)
        {
            if (_known.TryGetValue(key, out info)) return true;
            // Resumable: an earlier run's clip is reused, found first at the output rate it was written
            // in, then at the legacy path, where it is resampled into place.
            string path = ClipPath(key);
            info = null;
            if (!_folder.Exists(path)) path = "clips/" + key + ".wav";
            if (!_folder.Exists(path)) return false;
            byte[] file;
            try { file = ReadBounded(path, 8 * 1024 * 1024); }
            catch (FileNotFoundException) { return false; }
            string expected;
            if (_recordedHashes.TryGetValue(path, out expected) && expected != Hex(sha.ComputeHash(file))) return false;
            int rate, bits, channels;
            byte[] pcm;
            string detail;
            if (!WavPcm.TryRead(file, out rate, out bits, out channels, out pcm, out detail)
                || (rate != OutputRate && rate != 44100)
                || bits != 16 || channels != 1 || pcm.Length == 0 || pcm.Length % 2 != 0) return false;
            if (rate == 44100 || path != ClipPath(key))
            {
                pcm = PcmAudio.Resample(pcm, rate, OutputRate); file = PcmAudio.ToWav(pcm, OutputRate);
                _folder.WriteAtomic(ClipPath(key), delegate(Stream stream) { stream.Write(file, 0, file.Length); });
            }
            info = new ClipInfo { Sha256 = Hex(sha.ComputeHash(file)), DurationMs = pcm.Length / (OutputRate * 2 / 1000.0) };
            _known[key] = info;
            return true;
        }

        private void ReadRecordedHashes()
        {
            if (_readManifest) return;
            if (_folder.Exists(ManifestPath))
            {
                VoicePackManifest manifest = VoicePackManifest.Parse(Encoding.UTF8.GetString(
                    ReadBounded(ManifestPath, 8 * 1024 * 1024)), 44100, 16, 1);
                if (!manifest.Usable || manifest.Rejected.Count != 0)
                    throw new InvalidDataException("Existing voice manifest is invalid; inspect it before resuming.");
                foreach (VoicePackClip c in manifest.Clips) _recordedHashes[c.File] = c.Sha256;
            }
            _readManifest = true;
        }

        private byte[] ReadBounded(string path, int limit)
        {
            using (Stream stream = _folder.OpenRead(path))
            using (var ms = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int read;
                while ((read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, limit + 1L - ms.Length))) > 0)
                {
                    ms.Write(buffer, 0, read);
                    if (ms.Length > limit) throw new InvalidDataException("Existing voice file exceeds the size limit.");
                }
                return ms.ToArray();
            }
        }

        private static string Level(PersonalityLevel level)
        {
            switch (level) { case PersonalityLevel.Balanced: return "balanced"; case PersonalityLevel.Low: return "low"; default: return "high"; }
        }

        private static string Clean(string s)
        {
            // One manifest line each, so a source or a licence wording cannot overwrite a later entry.
            return s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        }

        private static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}

/*
 * Tests voice clip fill against a fake synthesizer over a temporary cache folder. The first test
 * requests a clip and polls until it appears. It then checks the resampled samples, the WAV
 * written under the scope folder and the spend record left on the cache root. The second test
 * reloads the durable budget from the store before each call, so every limit it checks must
 * survive a reload. It then runs two fillers over one folder to show that a provider failure
 * blocks the following run. Fill completes asynchronously, so assertions poll through Wait.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SyvoNor.Core;
using Xunit;

namespace SyvoNor.Tests
{
    /// <summary>Voice clip fill as VoiceFillStore wires it: a VoiceClipFiller per scope folder, the run's ProviderBudget and
    /// a PersistentProviderBudget on the cache root.</summary>
    public class VoiceTests
    {
        /// <summary>
        /// Counts every call, then either throws the configured failure or returns 24000
        /// little-endian 16-bit samples forming a ramp; sample 300 is stored as bytes 0x2C, 0x01.
        /// </summary>
        sealed class FakeProvider : IClipSynthesizer
        {
            public int Calls;
            public SynthesisFailure? Fail;
            public byte[] Synthesize(string text, VoiceSynthesisSettings settings)
            {
                Calls++;
                if (Fail.HasValue) throw new ClipSynthesisException(Fail.Value, "provider says no", 0);
                var pcm = new byte[24000 * 2];                     // one second at 24 kHz: a ramp 0..23999
                for (int i = 0; i < 24000; i++) { pcm[2 * i] = (byte)i; pcm[2 * i + 1] = (byte)(i >> 8); }
                return pcm;
            }
        }

        /// <summary>
        /// Clips go under cacheRoot/coach-en while the persistent budget sits on cacheRoot itself,
        /// so fillers built on the same root share their recorded spend.
        /// </summary>
        static VoiceClipFiller Filler(string cacheRoot, IClipSynthesizer provider) =>
            new VoiceClipFiller(new DirectoryFileStore(Path.Combine(cacheRoot, "coach-en")), "coach", new VoiceSynthesisSettings { VoiceId = "v1" },
                provider, null, new ProviderBudget(200, null), 32L * 1024 * 1024, new PersistentProviderBudget(new DirectoryFileStore(cacheRoot)), null);

        static bool Wait(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Gives up after about five seconds and returns false rather than throwing, so callers
            // assert on the result.
            while (!condition()) { if (clock.ElapsedMilliseconds > 5000) return false; Thread.Sleep(10); }
            return true;
        }

        /// <summary>
        /// Rebuilds a little-endian sample; bytes 0xE0, 0x2E give 12000.
        /// </summary>
        static short Sample(byte[] pcm, int i) => (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8));

        [Fact]
        public void AFilledClipIsResampledToTheMixerRateKeepingItsDurationAndCachedOnDisk()
        {
            using var tmp = new TempFolder();
            var provider = new FakeProvider();
            byte[] pcm = null;
            using (var filler = Filler(tmp.Path, provider))
            {
                Assert.True(filler.Request("Brake later"));
                Assert.True(Wait(() => filler.TryGet("Brake later", out pcm)), "no clip: " + filler.DisabledBecause);
            }
            // 24000 samples lasting one second become 44100 samples at the mixer rate.
            Assert.Equal(44100, pcm.Length / 2);                            // still one second, now at 44.1 kHz
            // Output sample 22050 is at half a second, which maps to source sample 12000 of the
            // ramp.
            Assert.InRange(Sample(pcm, 22050), 11999, 12001);               // halfway through is halfway up the ramp
            // The last sample only has to land near the ramp's top, leaving room for interpolation
            // at the end.
            Assert.InRange(Sample(pcm, 44099), 23990, 23999);

            var wav = Directory.GetFiles(Path.Combine(tmp.Path, "coach-en", "clips"), "*.wav").Single();
            Assert.True(WavPcm.TryRead(File.ReadAllBytes(wav), out int rate, out _, out _, out byte[] data, out _));
            Assert.Equal(44100, rate);
            // The file holds exactly the resampled data handed out, so a later run needs no
            // resampling.
            Assert.Equal(pcm, data);

            // The next run takes the clip from the disk, without the provider; the spend was recorded.
            var offline = new FakeProvider { Fail = SynthesisFailure.PolicyDisabled };
            using (var filler = Filler(tmp.Path, offline))
            {
                // This provider would throw if called, so a clip arriving with zero calls proves
                // it came from disk.
                Assert.True(filler.Warm("Brake later"));
                Assert.True(Wait(() => filler.TryGet("Brake later", out _)));
            }
            Assert.Equal(0, offline.Calls);
            var spend = KeyValueFile.Load(new DirectoryFileStore(tmp.Path), PersistentProviderBudget.FilePath);
            Assert.Equal(1, spend.GetInt("total.requests", 0));
            // Eleven is the length of "Brake later".
            Assert.Equal(11, spend.GetInt("total.characters", 0));
            // No pending entry means the returned audio closed the reservation.
            Assert.False(spend.Contains("pending"));
        }

        [Fact]
        public void TheDurableBudgetRefusesPastItsLimitsAndRemembersAcrossReloads()
        {
            using var tmp = new TempFolder();
            var store = new DirectoryFileStore(tmp.Path);
            string why;
            for (int i = 0; i < PersistentProviderBudget.MaxRequestsPerDay; i++)
            {
                var budget = new PersistentProviderBudget(store);              // a fresh load each time
                Assert.True(budget.TryReserve("k" + i, 10, out why), why);
                // Recording the outcome closes the reservation; without it the next reserve would
                // be refused as unanswered.
                budget.Returned("k" + i, new byte[2]);
            }
            Assert.False(new PersistentProviderBudget(store).TryReserve("one-more", 10, out why));
            Assert.Contains("daily limit", why);

            // Characters, an unanswered request and a failure, each across a reload.
            var other = new DirectoryFileStore(tmp.Combine("other"));
            Assert.False(new PersistentProviderBudget(other).TryReserve("long", PersistentProviderBudget.MaxCharactersPerDay + 1, out why));
            Assert.True(new PersistentProviderBudget(other).TryReserve("a", 300, out why));
            // A fresh instance still sees request "a" without an outcome and refuses.
            Assert.False(new PersistentProviderBudget(other).TryReserve("b", 10, out why));
            Assert.Contains("no recorded outcome", why);
            new PersistentProviderBudget(other).Failed(SynthesisFailure.Network);
            // The recorded failure persists and blocks further reserves.
            Assert.False(new PersistentProviderBudget(other).TryReserve("b", 10, out why));
            Assert.Contains("blocked", why);

            // Through the filler: a failed provider request stops paid fill in this run and the next.
            var failing = new FakeProvider { Fail = SynthesisFailure.Network };
            var third = tmp.Combine("third");
            using (var filler = Filler(third, failing))
            {
                filler.Request("Turn in");
                Assert.True(Wait(() => filler.DisabledBecause.Length > 0));
            }
            var provider = new FakeProvider();
            using (var filler = Filler(third, provider))
            {
                filler.Request("Turn in");
                // The second run is refused by the failure recorded in the first, before its
                // provider is ever called.
                Assert.True(Wait(() => filler.DisabledBecause.Length > 0));
                Assert.Contains("blocked", filler.DisabledBecause);
            }
            Assert.Equal(1, failing.Calls);
            Assert.Equal(0, provider.Calls);
        }
    }
}

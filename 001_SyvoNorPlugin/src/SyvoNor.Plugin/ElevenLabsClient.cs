/*
 * Sends one blocking POST per clip to the ElevenLabs text-to-speech API and returns the response
 * body bytes as they arrive. Synthesize picks the voice (the constructor's value first, then the
 * settings'), builds the JSON body with ShareJson and sends it through one HttpClient shared by
 * all instances. Each non-success status, transport error or timeout is turned into a
 * ClipSynthesisException whose SynthesisFailure kind tells the caller what went wrong, and for
 * HTTP 429 it also carries a retry delay in seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// The ElevenLabs text-to-speech endpoint: one POST per clip, answered with raw PCM in the settings' output
    /// format. Refusals and failures become ClipSynthesisException with the matching SynthesisFailure.
    /// </summary>
    public sealed class ElevenLabsClient : IClipSynthesizer
    {
        /// <summary>
        /// Static, so every clip and every instance reuse one client and its connections; the 30
        /// second timeout shows up as the OperationCanceledException caught at the end of
        /// Synthesize.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string _key;
        private readonly string _voice;
        private readonly string _baseUrl;

        /// <param name="voice">The voice to speak with; null or empty uses the settings' voice.</param>
        public ElevenLabsClient(string key, string voice, string baseUrl)
        {
            // Nulls become empty strings, so Synthesize never has to check for null; an empty
            // voice means "use the settings' voice".
            _key = key ?? "";
            _voice = voice ?? "";
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
        }

        public byte[] Synthesize(string text, VoiceSynthesisSettings settings)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // A voice given to the constructor overrides the per-call settings; only an empty one
            // falls back to settings.VoiceId.
            string voice = _voice.Length > 0 ? _voice : settings.VoiceId;
            // The body is written in this member order, with the tuning values nested under
            // voice_settings and the seed at the top level.
            string body = ShareJson.Write(new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("text", text),
                new KeyValuePair<string, object>("model_id", settings.ModelId),
                new KeyValuePair<string, object>("voice_settings", new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("stability", settings.Stability),
                    new KeyValuePair<string, object>("similarity_boost", settings.SimilarityBoost),
                    new KeyValuePair<string, object>("style", settings.Style),
                    new KeyValuePair<string, object>("use_speaker_boost", settings.SpeakerBoost),
                    new KeyValuePair<string, object>("speed", settings.Speed),
                }),
                new KeyValuePair<string, object>("seed", settings.Seed),
            });
            // Both the voice and the output format are escaped, so a '/', '?' or '&' in either
            // cannot change the path or add query parameters.
            string url = _baseUrl + "/v1/text-to-speech/" + Uri.EscapeDataString(voice) + "?output_format=" + Uri.EscapeDataString(settings.OutputFormat);
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Headers.Add("xi-api-key", _key);
                    request.Content = new StringContent(body, new UTF8Encoding(false), "application/json");
                    // The async send is waited on synchronously; ConfigureAwait(false) keeps the
                    // wait from depending on the caller's synchronization context.
                    using (HttpResponseMessage response = Http.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        int status = (int)response.StatusCode;
                        // Any 2xx status returns the body untouched; its audio format is whatever
                        // OutputFormat asked for.
                        if (response.IsSuccessStatusCode) return response.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        string what = "ElevenLabs answered HTTP " + status.ToString(inv);
                        // 401 and 403 are both treated as a refused key, with no retry delay.
                        if (status == 401 || status == 403) throw new ClipSynthesisException(SynthesisFailure.Auth, what + ": the API key was refused", 0);
                        if (status == 402) throw new ClipSynthesisException(SynthesisFailure.Credits, what + ": no credits left", 0);
                        if (status == 429)
                        {
                            // Delta is null when Retry-After is missing or given as a date, and
                            // then the delay is 0; a delta of 1.2 s rounds up to 2.
                            TimeSpan? wait = response.Headers.RetryAfter?.Delta;
                            int seconds = wait.HasValue ? (int)Math.Ceiling(wait.Value.TotalSeconds) : 0;
                            throw new ClipSynthesisException(SynthesisFailure.RateLimited, what + ": too many requests", seconds);
                        }
                        // 400 and 422 mean the request itself was refused; 5xx counts as Network;
                        // anything else, for example 404, falls through to Other.
                        if (status == 400 || status == 422) throw new ClipSynthesisException(SynthesisFailure.BadRequest, what + ": the request was refused", 0);
                        if (status >= 500) throw new ClipSynthesisException(SynthesisFailure.Network, what + ": the service failed", 0);
                        throw new ClipSynthesisException(SynthesisFailure.Other, what, 0);
                    }
                }
            }
            catch (HttpRequestException e) { throw new ClipSynthesisException(SynthesisFailure.Network, "ElevenLabs could not be reached (" + e.Message + ")", 0); }
            catch (OperationCanceledException) { throw new ClipSynthesisException(SynthesisFailure.Network, "ElevenLabs did not answer in time", 0); }
        }
    }
}

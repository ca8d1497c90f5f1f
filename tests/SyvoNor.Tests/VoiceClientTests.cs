/*
 * Tests ElevenLabsClient against a local HttpListener. The listener records the last request's
 * path, API key header and body, and answers with a chosen status, an optional Retry-After and, on
 * 200, fixed PCM bytes. One test checks a successful synthesis and the request it sends. The other
 * maps 401, 429, 500 and 402 answers, plus an unreachable port, to SynthesisFailure values.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SyvoNor.Core;
using SyvoNor.Plugin;
using Xunit;

namespace SyvoNor.Tests
{
    public class VoiceClientTests
    {
        /// <summary>An ElevenLabs stand-in on 127.0.0.1 that answers each request with the given status (and PCM on 200).</summary>
        private sealed class FakeService : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly string BaseUrl;
            public int Status = 200;
            public string RetryAfter;
            public byte[] Pcm = { 1, 2, 3, 4, 250, 251 };
            public string LastUrl, LastKey, LastBody;

            public FakeService()
            {
                // Port 0 lets the system pick a free port; the probe is stopped so the
                // HttpListener can bind to it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                BaseUrl = "http://127.0.0.1:" + port;
                _listener.Prefixes.Add(BaseUrl + "/");
                _listener.Start();
                // Serve runs in the background; the Last* fields it sets are read by the test
                // after Synthesize returns.
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext c;
                    // Stopping the listener makes GetContextAsync throw, which ends the loop.
                    try { c = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    LastUrl = c.Request.Url.PathAndQuery;
                    LastKey = c.Request.Headers["xi-api-key"];
                    // The request body is read before the response is sent, so LastBody is set by
                    // the time the client gets its answer.
                    using (var r = new StreamReader(c.Request.InputStream)) LastBody = r.ReadToEnd();
                    c.Response.StatusCode = Status;
                    if (RetryAfter != null) c.Response.AddHeader("Retry-After", RetryAfter);
                    // Only a 200 answer carries the PCM; every other status sends an empty body.
                    byte[] body = Status == 200 ? Pcm : new byte[0];
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }

            public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { } }
        }

        [Fact]
        public void ElevenLabsClientReturnsTheClipsPcm()
        {
            using var service = new FakeService();
            // The voice id "voice 1" must appear escaped as voice%201 in the path, with pcm_24000
            // as the output format query.
            var client = new ElevenLabsClient("secret-key", null, service.BaseUrl + "/");
            byte[] pcm = client.Synthesize("Brake at the board.", new VoiceSynthesisSettings { VoiceId = "voice 1" });
            Assert.Equal(service.Pcm, pcm);
            Assert.Equal("/v1/text-to-speech/voice%201?output_format=pcm_24000", service.LastUrl);
            Assert.Equal("secret-key", service.LastKey);
            Assert.Contains("Brake at the board.", service.LastBody);
            Assert.Contains("eleven_flash_v2_5", service.LastBody);
        }

        [Fact]
        public void ElevenLabsRefusalsAndFailuresMapToSynthesisFailures()
        {
            var settings = new VoiceSynthesisSettings { VoiceId = "v" };
            // Each call builds a new client with "own" as its second argument. The path in the 401
            // case starts with /v1/text-to-speech/own? rather than using the settings' VoiceId
            // "v".
            ClipSynthesisException Fail(string baseUrl) =>
                Assert.Throws<ClipSynthesisException>(() => new ElevenLabsClient("k", "own", baseUrl).Synthesize("hi", settings));

            using (var service = new FakeService())
            {
                service.Status = 401;
                var auth = Fail(service.BaseUrl);
                Assert.Equal(SynthesisFailure.Auth, auth.Failure);
                Assert.True(auth.IsFatal);
                Assert.StartsWith("/v1/text-to-speech/own?", service.LastUrl);

                // Retry-After "7" is read back as 7.0 seconds, and a rate limit is not fatal,
                // unlike the 401 above.
                service.Status = 429; service.RetryAfter = "7";
                var limited = Fail(service.BaseUrl);
                Assert.Equal((SynthesisFailure.RateLimited, 7.0), (limited.Failure, limited.RetryAfterSeconds));
                Assert.False(limited.IsFatal);

                // RetryAfter is cleared so later answers carry no header; a 500 maps to Network.
                service.Status = 500; service.RetryAfter = null;
                Assert.Equal(SynthesisFailure.Network, Fail(service.BaseUrl).Failure);

                service.Status = 402;
                Assert.Equal(SynthesisFailure.Credits, Fail(service.BaseUrl).Failure);
            }

            // Nobody listening any more: the service cannot be reached.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Assert.Equal(SynthesisFailure.Network, Fail("http://127.0.0.1:" + port).Failure);
        }
    }
}

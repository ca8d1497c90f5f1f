using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using SyvoNor.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SyvoNor.Plugin
{
    /// <summary>Decides at run time whether the NAudio.WasapiOut based output can be used, without this
    /// assembly ever naming a type unique to SimHub 10.
    ///
    /// The two outputs need different bundled files (MixedAudioOutput points at NAudio.WasapiOut, which
    /// SimHub 9 does not ship), so NAudio.WasapiOut cannot be in the one assembly both targets load. If
    /// it were, the .NET Framework 4 bundle would throw TypeLoadException on the first real beep. This
    /// class is the substitute: probes work against NAudio.Core only, and the reference to the class
    /// that needs the extra file lives in a method that is never invoked on SimHub 9.</summary>
    internal static class MixerSupport
    {
        // 0 unknown, 1 available, 2 unavailable. This is asked once per start and the answer never
        // changes at run time.
        private static int _state;

        /// <summary>True when this SimHub build's NAudio.Core has the sample-provider layer the mix needs
        /// and this runtime allows the calls, which is what keeps SimHub 9.13.63, and anything later that
        /// drops MixingSampleProvider, off this path and on the plugin's own output.</summary>
        public static bool IsAvailable()
        {
            // The probe runs only while the state is unknown. Later calls return the cached answer
            // without touching reflection again.
            if (_state == 0)
            {
                bool available = true;
                try
                {
                    Assembly core = typeof(WaveFormat).Assembly;
                    // Every listed type must be present. One missing name is enough to mark the
                    // mix unavailable.
                    foreach (string typeName in RequiredTypes)
                    {
                        if (core.GetType(typeName, false) == null)
                        {
                            available = false;
                        }
                    }
                }
                catch
                {
                    // Any failure while probing counts as unavailable rather than escaping to the
                    // caller.
                    available = false;
                }
                _state = available ? 1 : 2;
            }
            return _state == 1;
        }

        /// <summary>Only reachable after IsAvailable has returned true.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IBeepPlayer Create(MMDevice device, string soundsDir, double beepVolume, double voiceVolume)
        {
            // NoInlining keeps the MixedAudioOutput reference inside this method's own body. It is
            // resolved only when Create runs, not when a caller is compiled.
            return new MixedAudioOutput(device, soundsDir, beepVolume, voiceVolume);
        }

        /// <summary>
        /// Full type names, looked up in the NAudio.Core assembly that defines WaveFormat.
        /// </summary>
        private static readonly string[] RequiredTypes =
        {
            "NAudio.Wave.SampleProviders.MixingSampleProvider",
            "NAudio.Wave.SampleProviders.VolumeSampleProvider",
            "NAudio.Wave.SampleProviders.Pcm16BitToSampleProvider",
            "NAudio.Wave.SampleProviders.SampleToWaveProvider16",
        };
    }
}

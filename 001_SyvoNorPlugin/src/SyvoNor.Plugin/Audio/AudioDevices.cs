using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace SyvoNor.Plugin
{
    /// <summary>Soundcard discovery and resolution. Every consumer goes through here rather than
    /// enumerating on its own, so all of them report the same hardware.</summary>
    public static class AudioDevices
    {
        /// <summary>Empty means "whatever Windows has as the default", not a literal device by that name.</summary>
        public const string DefaultLabel = "(System default)";

        /// <summary>
        /// Lists only active render endpoints by friendly name, in enumeration order. The list is
        /// empty when no output device is active.
        /// </summary>
        public static List<string> RenderDeviceNames()
        {
            var names = new List<string>();
            using (var enumerator = new MMDeviceEnumerator())
            {
                foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Render,
                                                                              DeviceState.Active))
                {
                    names.Add(device.FriendlyName);
                }
            }
            return names;
        }

        /// <summary>Resolves a stored name to a device, falling back to the system default when the device
        /// is gone, has a different friendly name, or the name is empty. The returned flag tells the caller
        /// whether the configured device was found, so the fallback can be said out loud instead of silent.</summary>
        public static MMDevice Resolve(string friendlyName, out bool matched)
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                // A null, empty or whitespace-only name skips the search and goes straight to the
                // system default, reported as not matched.
                if (!string.IsNullOrWhiteSpace(friendlyName))
                {
                    foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Render,
                                                                                  DeviceState.Active))
                    {
                        // Matching ignores case, so a stored name that differs only in letter case
                        // still counts as found. The first active match wins.
                        if (string.Equals(device.FriendlyName, friendlyName, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            return device;
                        }
                    }
                }
                matched = false;
                // Uses the default endpoint for the Multimedia role.
                return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
        }
    }
}

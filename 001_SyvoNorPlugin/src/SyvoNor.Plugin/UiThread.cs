using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SyvoNor.Plugin
{
    /// <summary>Posts work to the WPF UI thread when there is one. WPF exists on Windows only:
    /// where PresentationFramework can't load, there is no UI thread and the caller's fallback runs.</summary>
    internal static class UiThread
    {
        public static bool TryPost(Action work)
        {
            try { return Post(work); }
            catch (FileNotFoundException) { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Post(Action work)
        {
            Application app = Application.Current;
            if (app == null) return false;
            app.Dispatcher.BeginInvoke(work);
            return true;
        }
    }
}

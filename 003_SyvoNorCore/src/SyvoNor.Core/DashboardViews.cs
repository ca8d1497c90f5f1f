using System;

namespace SyvoNor.Core
{
    /// <summary>The dashboard views this release offers. Pure data.</summary>
    public static class DashboardViews
    {
        /// <summary>The driver dashboard; the default view.</summary>
        public const string Driver = "driver-v2";

        /// <summary>The dashboard before it, still a choice in the picker.</summary>
        public const string Pitbox = "pitbox";

        /// <summary>Maps anything to a known view id; an unknown or empty value is
        /// the default view rather than a broken dashboard.</summary>
        public static string Normalize(string view)
        {
            // Only an exact ordinal match keeps Pitbox; null, empty, different case and unknown
            // ids all become Driver.
            return string.Equals(view, Pitbox, StringComparison.Ordinal) ? Pitbox : Driver;
        }

        /// <summary>The next view in the fixed order.</summary>
        public static string Next(string view)
        {
            // The two views alternate: Driver goes to Pitbox, and Pitbox, or anything else, goes
            // to Driver.
            switch (Normalize(view))
            {
                default: return Driver;
                case Driver: return Pitbox;
            }
        }

        /// <summary>
        /// Applies the versioned dashboard-view setting. Only a pre-migration
        /// settings file — DashboardViewVersion below 1 with no view id saved —
        /// takes its view from the legacy layout key: pit wall pages become
        /// pitbox, everything else the driver dashboard. Any view id already
        /// saved is kept, normalised to a known view.</summary>
        public static void Migrate(CoachSettings settings)
        {
            // Only a pre-migration file with no saved view id takes its view from the old layout
            // key.
            if (settings.DashboardViewVersion < 1 && string.IsNullOrEmpty(settings.DashboardViewId))
            {
                settings.DashboardViewId =
                    settings.DashboardLayout == DashboardLayout.PitWall ? Pitbox : Driver;
            }

            settings.DashboardViewId = Normalize(settings.DashboardViewId);
            // Stamping version 1 makes the layout-based choice happen once; later calls only
            // normalise.
            settings.DashboardViewVersion = 1;
        }
    }
}

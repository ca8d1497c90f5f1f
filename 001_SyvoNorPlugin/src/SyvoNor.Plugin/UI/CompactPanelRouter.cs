using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyvoNor;

namespace SyvoNor.Plugin
{
    /// <summary>Shows only the controls that belong to the compact sidebar page SimHub requested.
    /// The normal panel still contains every setting; SimHub's page list controls which are visible.</summary>
    internal static class CompactPanelRouter
    {
        /// <summary>
        /// Returns the full panel with the cards of other pages collapsed, or null when the module
        /// has nothing for this page, so it adds no entry there.
        /// </summary>
        public static UserControl Create(PluginModule module, PluginContext ctx, string page)
        {
            // Build the complete normal panel first: this lets every module apply its small helper
            // setters exactly as it does normally. Only the direct panel cards are then regrouped;
            // their controls remain the exact same objects and event handlers.
            UserControl full = module.CreatePanel(ctx);
            if (full == null) return null;
            Border outer = full.Content as Border;
            StackPanel host = outer == null ? null : outer.Child as StackPanel;
            if (host == null)
            {
                // If the panel layout isn't a Border around a StackPanel, the cards can't be told
                // apart. The whole panel then appears only on the module's default page, once
                // rather than on every page.
                return DefaultPage(module) == page ? full : null; // don't guess
            }

            UIElement[] originals = host.Children.Cast<UIElement>().ToArray();
            if (!originals.Any(child => child is FrameworkElement && ((FrameworkElement)child).Tag is string))
            {
                return DefaultPage(module) == page ? full : null; // this module predates routing tags
            }

            // A card tagged "All" alone doesn't count as a route. Otherwise a module whose only
            // tagged cards are shared would show up on every page.
            bool hasCompactRoute = originals.Any(child =>
            {
                var tag = ((FrameworkElement)child).Tag as string;
                return tag != null && tag != "All" && tag.Split(';').Contains(page);
            });
            if (!hasCompactRoute)
            {
                return null;
            }
            // Each card must leave the host before it becomes a Border's child, because a WPF
            // element can have only one logical parent.
            host.Children.Clear();
            foreach (UIElement original in originals)
            {
                var element = (FrameworkElement)original;
                var tag = element.Tag as string;
                bool routed = tag == "All" || (tag != null && tag.Split(';').Contains(page));
                FilterNested(element, page);
                // Only the wrapper is collapsed, so the card's own Visibility stays as the
                // module's setters left it.
                host.Children.Add(new Border
                {
                    Child = element,
                    Visibility = routed ? Visibility.Visible : Visibility.Collapsed
                });
            }
            outer.Padding = new Thickness(12);
            outer.Margin = new Thickness(0, 0, 0, 8);
            return full;
        }

        /// <summary>Wraps nested children tagged with a page name so that only those of the requested
        /// page stay visible.</summary>
        private static void FilterNested(FrameworkElement element, string page)
        {
            var panel = element as Panel;
            if (panel != null)
            {
                var children = panel.Children.Cast<FrameworkElement>().ToArray();
                // The children are detached first for the same single-parent reason before being
                // re-added, some of them wrapped.
                panel.Children.Clear();
                foreach (FrameworkElement child in children)
                {
                    FilterNested(child, page);
                    string tag = child.Tag as string;
                    // Only the four page names make a nested child routable. Untagged children,
                    // and children with any other tag, including "All", are re-added unwrapped and
                    // stay visible.
                    bool known = tag != null && new[] { "Settings", "Coaching", "Stats", "System" }.Any(p => tag.Split(';').Contains(p));
                    if (known)
                    {
                        // Keep the tag for the next nesting level, but wrap it so the sidebar can hide it.
                        panel.Children.Add(new Border { Child = child, Visibility = tag.Split(';').Contains(page) ? Visibility.Visible : Visibility.Collapsed });
                    }
                    else
                    {
                        panel.Children.Add(child);
                    }
                }
                return;
            }

            // Expanders and Borders have a single content element, which is searched in turn.
            // Other content controls are not descended into.
            var expander = element as Expander;
            if (expander != null && expander.Content is FrameworkElement)
            {
                FilterNested((FrameworkElement)expander.Content, page);
                return;
            }

            var border = element as Border;
            if (border != null && border.Child is FrameworkElement)
            {
                FilterNested((FrameworkElement)border.Child, page);
            }
        }

        private static string DefaultPage(PluginModule module)
        {
            // PracticeModule is checked before PanelTab, so its tab never decides its page.
            if (module is PracticeModule) return "Coaching";
            switch (module.PanelTab)
            {
                case SettingsTab.References:
                case SettingsTab.Diagnostics: return "System";
                case SettingsTab.Setup: return "Coaching";
                default: return "Settings";
            }
        }
    }
}

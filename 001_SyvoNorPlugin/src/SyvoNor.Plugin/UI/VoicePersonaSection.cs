/*
 * A 250 ms timer runs while the control is loaded, and each tick calls Refresh. Refresh first
 * tries to play a pending preview, then reloads the combos if the saved level changed elsewhere,
 * then updates the voice and pack status texts only when they differ. A preview press prepares one
 * message and plays it on the first tick at which the persona player reports it ready, or drops it
 * after 10 s. Attach must supply a module; with none, the settings context stays null and the
 * combos and status texts are never filled.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;
using SimHub.Logging;

namespace SyvoNor.Plugin
{
    // The voice-persona section of the settings window. It shows the active
    // persona and personality level, plays preview lines through the persona
    // player and polls the voice and pack status.
    //
    // The only reach into the plugin is the FeedbackModule passed to Attach, read
    // through its PersonaPlayer and Player getters.
    public partial class VoicePersonaSection : UserControl
    {
        // Preview lines cycled by the preview button, one per kind of feedback.
        private static readonly Sample[] Samples = new[]
        {
            new Sample(PhraseBook.Join(new[] { PhraseBook.Corner(5), "better", PhraseBook.Tenths(0.3) }), FeedbackPriority.Praise, false, "praise"),
            new Sample(PhraseBook.Join(new[] { PhraseBook.Corner(3), "apex later" }), FeedbackPriority.Info, false, "advice"),
            new Sample(PhraseBook.Join(new[] { PhraseBook.Corner(5), "brake later", "about " + PhraseBook.Metres(10.0) }), FeedbackPriority.Correction, true, "correction, always short"),
        };

        /// <summary>
        /// Created in the constructor, started on Loaded and stopped on Unloaded.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private FeedbackModule _module;
        private PluginContext _ctx;
        /// <summary>
        /// True while LoadFromSettings sets the combos, so their SelectionChanged handlers return
        /// without saving back.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Cycles 0, 1, 2, 0 through Samples on each preview press.
        /// </summary>
        private int _nextSample;

        // One pending preview: it takes a moment to render and is retried on the timer.
        private FeedbackMessage _pending;
        private Sample _pendingSample;
        /// <summary>
        /// Start of the 10 s window after which PlayPending gives up on the preview.
        /// </summary>
        private DateTime _pendingSinceUtc;

        public VoicePersonaSection()
        {
            InitializeComponent();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _timer.Tick += delegate { Refresh(); };
        }

        internal void Attach(FeedbackModule module)
        {
            _module = module;
            // A null module leaves the context null, which turns LoadFromSettings and most of
            // Refresh into no-ops.
            _ctx = module != null ? module.Context : null;
            LoadFromSettings();
            Refresh();
        }

        private void LoadFromSettings()
        {
            if (_ctx == null) { return; }
            _loading = true;
            try
            {
                // The combo is rebuilt with the engineer persona as its single entry and disabled;
                // the saved VoicePersona value only appears in the description text.
                PersonaCombo.Items.Clear();
                PersonaCombo.Items.Add(VoicePersonas.Resolve("engineer").DisplayName);
                PersonaCombo.IsEnabled = false;
                VoicePersona selected = VoicePersonas.Resolve("engineer");
                PersonaCombo.SelectedIndex = 0;
                PersonaDescription.Text = selected.Description + " Active: engineer-en. Saved inactive persona retained: " + _ctx.Settings.VoicePersona + ". Private packs are preserved.";
                // SelectedIndex is the integer value of the normalised saved level.
                LevelCombo.SelectedIndex = (int)VoicePersonas.Normalize(_ctx.Settings.PersonalityLevel);
            }
            finally { _loading = false; }
        }

        private void PersonaCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || _ctx == null) { return; }
            int index = PersonaCombo.SelectedIndex;
            // The index maps into VoicePersonas.All; -1 after a clear, or any index past the end,
            // is ignored.
            if (index < 0 || index >= VoicePersonas.All.Length) { return; }
            VoicePersona persona = VoicePersonas.All[index];
            _ctx.Settings.VoicePersona = persona.Id;
            _ctx.SaveSettings();
            PersonaDescription.Text = persona.Description;
            // A preview still rendering is dropped so it does not play after the choice changes.
            CancelPreview();
            Refresh();
        }

        private void LevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || _ctx == null) { return; }
            if (LevelCombo.SelectedIndex < 0) { return; }
            // The combo index is cast to the level enum and normalised before it is saved.
            _ctx.Settings.PersonalityLevel = VoicePersonas.Normalize((PersonalityLevel)LevelCombo.SelectedIndex);
            _ctx.SaveSettings();
            CancelPreview();
        }

        private void PreviewButton_Click(object sender, RoutedEventArgs e)
        {
            PersonaFeedbackPlayer player = _module != null ? _module.PersonaPlayer : null;
            // A null persona player is reported as the pipeline being off, and no message is
            // prepared.
            if (player == null)
            {
                PreviewText.Text = "Voice is off because EnableV2Pipeline is false.";
                return;
            }
            Sample sample = Samples[_nextSample];
            _nextSample = (_nextSample + 1) % Samples.Length;
            _pendingSample = sample;
            // Priority and key-correction flag come from the sample, and the same text fills both
            // text arguments.
            _pending = new FeedbackMessage("test:persona", FeedbackTopic.System, sample.Priority, sample.KeyCorrection, -1, 0, sample.Text, sample.Text, 0.0, 60000.0, FeedbackWindow.Any, Earcon.None, true, 0, "");
            _pendingSinceUtc = DateTime.UtcNow;
            // Rendering starts here; PlayPending is tried at once in case the message is already
            // ready, otherwise timer ticks retry it.
            player.Prepare(_pending);
            PreviewText.Text = "Rendering the preview, it plays as soon as it is ready.";
            PlayPending();
        }

        // The sample plays when it is ready rather than after a fixed wait, and is
        // abandoned after 10 s so a left-over preview cannot fire later.
        private void PlayPending()
        {
            PersonaFeedbackPlayer player = _module != null ? _module.PersonaPlayer : null;
            FeedbackMessage pending = _pending;
            if (player == null || pending == null) { return; }
            // The pending message is cleared before playing so a later tick cannot play it a
            // second time.
            if (player.IsReady(pending))
            {
                _pending = null;
                double durationMs = player.DurationMs(pending);
                FeedbackPlaybackReceipt receipt = player.PlayWithReceipt(pending);
                // Success is reported only when the receipt shows the message was submitted as
                // speech; otherwise the status and the intended words are shown.
                PreviewText.Text = receipt.Submitted && receipt.Mode == FeedbackDeliveryMode.Speech
                    ? "Speech submitted (" + _pendingSample.Kind + "): \"" + player.SpokenTextFor(pending) + "\" (" + (durationMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s). Press again for the next sample."
                    : "No spoken preview submitted: " + receipt.Status + ". It would say: \"" + player.SpokenTextFor(pending) + "\".";
            }
            else if ((DateTime.UtcNow - _pendingSinceUtc).TotalSeconds > 10.0)
            {
                // Reached only while still not ready more than 10 s after the press.
                _pending = null;
                PreviewText.Text = "The preview did not render within 10 s: " + player.StatusText + ".";
            }
        }

        private void CancelPreview()
        {
            // With nothing pending, the preview text is left as is.
            if (_pending == null) { return; }
            _pending = null;
            PreviewText.Text = "";
        }

        private void Refresh()
        {
            // Runs on every tick, ahead of the context check.
            PlayPending();
            if (_ctx == null) { return; }
            // React to a profile switch made outside this panel.
            int personaIndex = 0;
            int levelIndex = (int)VoicePersonas.Normalize(_ctx.Settings.PersonalityLevel);
            if (PersonaCombo.SelectedIndex != personaIndex || LevelCombo.SelectedIndex != levelIndex)
            {
                LoadFromSettings();
            }

            // Status comes from the module's Player, a separate getter from the PersonaPlayer used
            // for previews.
            WindowsFeedbackPlayer player = _module != null ? _module.Player : null;
            if (player == null)
            {
                VoiceStatusText.Text = "Voice is off because EnableV2Pipeline is false.";
                PackStatusText.Text = "";
                return;
            }
            // Re-check the pack every poll, so an edit made while the window is open
            // shows up within one timer tick.
            player.Packs.Current(player.Renderer.Scope);
            string text = player.Renderer.Selection.Status + "\nLast output: " + player.LastPlaybackStatus;
            // Tag keeps the last text shown, so Text is assigned only when the status changes
            // rather than on every tick.
            if (!string.Equals(VoiceStatusText.Tag as string, text, StringComparison.Ordinal))
            {
                VoiceStatusText.Tag = text;
                VoiceStatusText.Text = text;
            }
            string fills = player.Fills.StatusText;
            // Fill status is appended only when it is non-empty.
            string packText = fills.Length == 0 ? player.Packs.StatusText : player.Packs.StatusText + " " + fills;
            if (!string.Equals(PackStatusText.Tag as string, packText, StringComparison.Ordinal))
            {
                PackStatusText.Tag = packText;
                PackStatusText.Text = packText;
            }
        }

        private void Section_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh();
            // Refresh runs immediately so the panel does not wait for the first tick.
            _timer.Start();
        }

        private void Section_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // Anything still rendering is discarded.
            _pending = null;
        }

        /// <summary>
        /// Immutable description of one preview line: its text, priority, key-correction flag and a
        /// label shown after playback.
        /// </summary>
        private sealed class Sample
        {
            public readonly string Text;
            public readonly FeedbackPriority Priority;
            public readonly bool KeyCorrection;
            public readonly string Kind;

            public Sample(string text, FeedbackPriority priority, bool keyCorrection, string kind)
            {
                Text = text;
                Priority = priority;
                KeyCorrection = keyCorrection;
                Kind = kind;
            }
        }
    }
}

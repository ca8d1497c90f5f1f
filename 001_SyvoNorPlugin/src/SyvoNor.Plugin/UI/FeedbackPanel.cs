/*
 * Settings panel for spoken feedback and earcons. It writes the speech, earcon and voice choices
 * into the shared CoachSettings and saves them, and its test buttons drive the module's player and
 * beep output. A 500 ms timer runs Refresh, which advances a pending test phrase, rebuilds the
 * voice list when the installed count changes, and shows queue status. _loading keeps the change
 * handlers quiet while code fills the controls. The timing check is a separate 600 ms state
 * machine: six quiet beeps, then the phrase starts, then six beeps during speech, and finally the
 * median delays are reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin;

/// <summary>
/// SimHub settings panel for the spoken feedback and earcons.
/// </summary>
public partial class FeedbackPanel : UserControl
{
    /// <summary>
    /// Index 0 of the voice list; choosing it stores an empty voice name.
    /// </summary>
    private const string DefaultVoiceLabel = "(Automatic for persona)";
    /// <summary>
    /// Marks a saved voice that is not installed; selecting such an entry writes nothing to
    /// settings.
    /// </summary>
    private const string NotInstalledSuffix = " (not installed)";

    /// <summary>Driver-vocabulary phrase for the player test.</summary>
    private static readonly string TestPhrase = PhraseBook.Join(
        "SyvoNor voice check", PhraseBook.Corner(5), "brake later", "about " + PhraseBook.Metres(10));

    private readonly FeedbackModule _module;
    private readonly PluginContext _ctx;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// True while code sets controls from settings; the click and selection handlers return early
    /// so they do not save those values back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Test phrase waiting to finish rendering; it is cleared when it plays or after 10 s.
    /// </summary>
    private FeedbackMessage _pendingTest;
    private DateTime _pendingTestSinceUtc;
    /// <summary>
    /// Running timing check, or null when none is running. FinishTiming clears it and re-enables
    /// the button.
    /// </summary>
    private TimingCheck _timing;
    /// <summary>
    /// Earcon preview sequence; it is kept in a field so a new click or unloading the panel can
    /// stop it.
    /// </summary>
    private DispatcherTimer _earconTimer;

    public FeedbackPanel(FeedbackModule module)
    {
        _module = module;
        _ctx = module.Context;
        InitializeComponent();
        PersonaSection.Attach(module);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += delegate { Refresh(); };
        LoadFromSettings();
    }

    private CoachSettings Settings { get { return _ctx.Settings; } }

    private void LoadFromSettings()
    {
        _loading = true;
        try
        {
            SpeechCheck.IsChecked = Settings.SpeechEnabled;
            EarconCheck.IsChecked = Settings.EarconsEnabled;
            var player = _module.Player;
            // With no player the list holds only the automatic entry, plus the saved voice marked
            // as not installed if one is set.
            FillVoices(player != null ? player.Renderer.InstalledVoices : new string[0]);
        }
        finally
        {
            _loading = false;
        }
    }

    private void FillVoices(string[] voices)
    {
        // The previous _loading value is restored rather than cleared. LoadFromSettings calls this
        // method while already loading and must keep its own guard until it finishes.
        bool loading = _loading;
        _loading = true;
        try
        {
            _voiceCount = voices.Length;
            VoiceCombo.Items.Clear();
            VoiceCombo.Items.Add(DefaultVoiceLabel);
            int select = 0;
            foreach (string voice in voices)
            {
                VoiceCombo.Items.Add(voice);
                // Ordinal, case-sensitive match with the saved name; if a name appears twice, the
                // last match is selected.
                if (string.Equals(voice, Settings.SpeechVoice, StringComparison.Ordinal))
                    select = VoiceCombo.Items.Count - 1;
            }
            // A configured voice that is no longer installed still shows, selected
            // and marked, so reopening the panel can never lose the saved name.
            if (select == 0 && !string.IsNullOrEmpty(Settings.SpeechVoice))
            {
                VoiceCombo.Items.Add(Settings.SpeechVoice + NotInstalledSuffix);
                select = VoiceCombo.Items.Count - 1;
            }
            // Setting SelectedIndex raises SelectionChanged, which returns early because _loading
            // is set.
            VoiceCombo.SelectedIndex = select;
        }
        finally
        {
            _loading = loading;
        }
    }

    private void SpeechCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Settings.SpeechEnabled = SpeechCheck.IsChecked == true;
        _ctx.SaveSettings();
    }

    private void EarconCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Settings.EarconsEnabled = EarconCheck.IsChecked == true;
        _ctx.SaveSettings();
    }

    private void VoiceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || VoiceCombo.SelectedIndex < 0) return;
        string choice = VoiceCombo.SelectedItem as string ?? "";
        // A marked missing voice is ignored, so the saved name stays unchanged instead of being
        // overwritten with the suffixed label.
        if (choice.EndsWith(NotInstalledSuffix, StringComparison.Ordinal)) return;
        // The automatic label maps to an empty string, meaning no fixed voice.
        Settings.SpeechVoice = choice == DefaultVoiceLabel ? "" : choice;
        _ctx.SaveSettings();
    }

    private void TestPhraseButton_Click(object sender, RoutedEventArgs e)
    {
        var player = _module.Player;
        if (player == null) { ActionText.Text = "Voice is off because EnableV2Pipeline is false."; return; }
        _pendingTest = new FeedbackMessage("test:phrase", FeedbackTopic.System, FeedbackPriority.Advice,
            true, -1, 0, TestPhrase, TestPhrase, 0, 60000,
            FeedbackWindow.Any, Earcon.None, true);
        _pendingTestSinceUtc = DateTime.UtcNow;
        // Prepare starts rendering. If the phrase is not ready, each Refresh tick calls
        // PlayPendingTest again until it plays or times out.
        player.Prepare(_pendingTest);
        ActionText.Text = "Rendering the test phrase, it plays as soon as it is ready.";
        PlayPendingTest();
    }

    private void PlayPendingTest()
    {
        var player = _module.Player;
        var message = _pendingTest;
        if (player == null || message == null) return;
        // The pending message is cleared before it plays, so a later tick cannot play it twice.
        if (player.IsReady(message))
        {
            _pendingTest = null;
            double duration = player.DurationMs(message);
            var receipt = player.PlayWithReceipt(message);
            // Success is reported only for a submitted receipt in Speech mode. The duration is
            // shown in seconds, so 2340 ms reads as "2.3 s".
            ActionText.Text = receipt.Submitted && receipt.Mode == FeedbackDeliveryMode.Speech
                ? "Speech submitted: \"" + message.SpokenText + "\" (" + (duration / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s)."
                : "No speech submitted: " + receipt.Status + ".";
            return;
        }
        // Checked on every Refresh tick. After more than 10 s since the click, the test is dropped
        // and the player status is shown instead of waiting forever.
        if ((DateTime.UtcNow - _pendingTestSinceUtc).TotalSeconds > 10)
        {
            _pendingTest = null;
            ActionText.Text = "The test phrase did not render within 10 s: " + player.StatusText + ".";
        }
    }

    /// <summary>
    /// Number of voices last listed; FillVoices in the constructor replaces the -1 start value.
    /// Refresh compares only this count, so swapping one installed voice for another of the same
    /// count does not rebuild the list.
    /// </summary>
    private int _voiceCount = -1;

    private void EarconButton_Click(object sender, RoutedEventArgs e)
    {
        var player = _module.Player;
        if (player == null) { ActionText.Text = "Earcons are off because EnableV2Pipeline is false."; return; }
        // The preview needs the beep output's inner object to be an IVoiceLane mixer.
        if (!(_ctx.Beeps.Inner is IVoiceLane)) { ActionText.Text = "Earcons need the WASAPI mixer (" + player.StatusText + ")."; return; }
        if (player.Earcons.LoadedCount == 0) { ActionText.Text = "No earcon files found in the sounds folder."; return; }

        // Three earcons play 900 ms apart. The first plays at once and the next two on the
        // following ticks. The closure's counter then makes the third tick stop the timer.
        var order = new[] { Earcon.OnTarget, Earcon.TargetMoved, Earcon.Attention };
        int next = 0;
        // A new click stops any preview still running, so two sequences never overlap.
        if (_earconTimer != null) _earconTimer.Stop();
        _earconTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _earconTimer.Tick += delegate(object s, EventArgs a)
        {
            if (next >= order.Length) { ((DispatcherTimer)s).Stop(); return; }
            ActionText.Text = "Earcon preview: " + player.PlayEarconWithReceipt(order[next++]).Status;
        };
        ActionText.Text = "Earcon preview: " + player.PlayEarconWithReceipt(order[next++]).Status;
        _earconTimer.Start();
    }

    private void TalkTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_module.Queue == null)
        {
            ActionText.Text = "The talk test needs the v2 pipeline (EnableV2Pipeline is false).";
            return;
        }
        // The button toggles: clicking it while the test runs stops the test.
        bool start = !_module.TalkTestRunning;
        _module.RequestTalkTest(start);
        ActionText.Text = start
            ? "Talk test on for 10 minutes: drive, and listen that no \"Talk test\" message ever sounds near a countdown."
            : "Talk test stopped.";
    }

    private void TimingButton_Click(object sender, RoutedEventArgs e)
    {
        var player = _module.Player;
        if (player == null || !(_ctx.Beeps.Inner is IVoiceLane))
        {
            ActionText.Text = "The timing check needs the WASAPI mixer (" + (player != null ? player.StatusText : "voice off") + ").";
            return;
        }
        // The button is disabled until FinishTiming runs, so only one check runs at a time.
        _timing = new TimingCheck
        {
            Phrase = new FeedbackMessage("test:timing", FeedbackTopic.System, FeedbackPriority.Advice,
                true, -1, 0, TimingPhrase, TimingPhrase, 0, 60000,
                FeedbackWindow.Any, Earcon.None, true),
            Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) }
        };
        // Prepare ahead of the run so the first talking beep never waits on TTS.
        player.Prepare(_timing.Phrase);
        _timing.Timer.Tick += TimingTick;
        _timing.Timer.Start();
        TimingButton.IsEnabled = false;
        ActionText.Text = "Timing check running (about 10 s): 6 beeps alone, then 6 beeps while the voice talks.";
    }

    private static readonly string TimingPhrase =
        "This is a longer sentence for the timing check. The beeps keep their rhythm while the voice is talking over them.";

    /// <summary>
    /// Each 600 ms tick takes at most one step. First it settles the previous beep's measurement.
    /// Then it plays one quiet beep, or waits for and starts the phrase, or plays one talking beep,
    /// or reports the result. Losing the mixer or the player at any point ends the check.
    /// </summary>
    private void TimingTick(object sender, EventArgs e)
    {
        var check = _timing;
        if (check == null) return;
        var mix = _ctx.Beeps.Inner as IVoiceLane;
        var player = _module.Player;
        if (mix == null || player == null)
        {
            FinishTiming("The audio output changed; timing check stopped.");
            return;
        }
        // Settle the measurement taken for the previous beep, if its mix happened.
        if (check.AwaitingMeasure)
        {
            // Delay from submit to mix for the beep played on the previous tick. NaN means no
            // reading, and that sample is dropped.
            double submit = mix.LastBeepSubmitToMixMs;
            if (!double.IsNaN(submit)) (check.MeasureTalking ? check.Talking : check.Quiet).Add(submit);
            check.AwaitingMeasure = false;
        }
        // Ticks 1 to 6 play the quiet beeps; their measurements are settled on ticks 2 to 7.
        if (check.QuietBeeps < 6)
        {
            _ctx.Beeps.Play(Cue.Short);
            check.QuietBeeps++;
            check.AwaitingMeasure = true;
            check.MeasureTalking = false;
            return;
        }
        if (!check.PhraseStarted)
        {
            if (!player.IsReady(check.Phrase))
            {
                // More than 20 waiting ticks, about 12 s at 600 ms, end the check.
                if (++check.Waits > 20) FinishTiming("The timing phrase did not render: " + player.StatusText + ".");
                return;
            }
            player.DurationMs(check.Phrase);
            var receipt = player.PlayWithReceipt(check.Phrase);
            if (!receipt.Submitted || receipt.Mode != FeedbackDeliveryMode.Speech)
            {
                FinishTiming("Timing speech not submitted: " + receipt.Status);
                return;
            }
            check.PhraseStarted = true;
            return;
        }
        if (check.TalkingBeeps < 6)
        {
            // VoiceBusy is read before the beep. A beep counts as a talking sample only if the
            // voice was busy, so beeps after speech ends are not measured.
            bool busy = mix.VoiceBusy;
            _ctx.Beeps.Play(Cue.Short);
            check.TalkingBeeps++;
            check.AwaitingMeasure = busy;
            check.MeasureTalking = true;
            return;
        }
        // Reached on the tick after the sixth talking beep; that tick first settles that beep's
        // measurement above.
        FinishTiming(string.Format(CultureInfo.InvariantCulture,
            "Beep to mixer delay: median {0} ms alone ({1} beeps), {2} ms while talking ({3} beeps). Under 5 ms apart means speech does not delay the countdown.",
            Median(check.Quiet), check.Quiet.Count, Median(check.Talking), check.Talking.Count));
    }

    private void FinishTiming(string text)
    {
        if (_timing != null) _timing.Timer.Stop();
        _timing = null;
        TimingButton.IsEnabled = true;
        ActionText.Text = text;
    }

    private static string Median(List<double> values)
    {
        if (values.Count == 0) return "n/a";
        // A sorted copy leaves the caller's list in its original order. For example, 1, 2, 3, 9
        // gives (2 + 3) / 2 = "2.5", and an empty list gives "n/a".
        var sorted = new List<double>(values);
        sorted.Sort();
        int n = sorted.Count;
        double m = n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
        return m.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Mutable state of one timing run. It is held only by _timing and changed only on dispatcher
    /// ticks.
    /// </summary>
    private sealed class TimingCheck
    {
        public FeedbackMessage Phrase;
        public DispatcherTimer Timer;
        public int QuietBeeps;
        public int TalkingBeeps;
        public int Waits;
        public bool PhraseStarted;
        public bool AwaitingMeasure;
        public bool MeasureTalking;
        public readonly List<double> Quiet = new List<double>();
        public readonly List<double> Talking = new List<double>();
    }

    private void Refresh()
    {
        PlayPendingTest();
        var player = _module.Player;
        string[] installed = player != null ? player.Renderer.InstalledVoices : new string[0];
        // A change in the count rebuilds the list, keeping the saved selection.
        if (installed.Length != _voiceCount) FillVoices(installed);

        var status = _module.Status;
        // The module status is used first; without it the player status or an off message is
        // shown.
        SpeechStatusText.Text = status != null ? status.SpeechStatus : (player != null ? player.StatusText : "Speech off (v2 pipeline disabled)");
        // For example, 2 pending, no blackout, gate reason R, not muted, 1 stale and 0 duplicate
        // read "2 waiting; gate R. Dropped: 1 stale, 0 duplicate."
        GateText.Text = status == null
            ? "Waiting for GT7 telemetry."
            : string.Format(CultureInfo.InvariantCulture,
                "{0} waiting; {1}{2}. Dropped: {3} stale, {4} duplicate.",
                status.Pending,
                status.InBlackout ? "holding for " + status.GateReason : "gate " + status.GateReason,
                status.Muted ? "; muted" : "",
                status.DroppedStale, status.DroppedDuplicate);
        RecentText.Text = status == null || status.Recent.Length == 0 ? "None yet." : string.Join("\n", status.Recent);
        TalkTestButton.Content = _module.TalkTestRunning ? "Stop driving talk test" : "Start driving talk test";
    }

    private void Panel_Loaded(object sender, RoutedEventArgs e)
    {
        Refresh();
        _timer.Start();
    }

    private void Panel_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unloading stops every timer, and a running timing check is ended so its button is
        // enabled again when the panel reopens.
        _timer.Stop();
        if (_earconTimer != null) _earconTimer.Stop();
        if (_timing != null) FinishTiming("Timing check cancelled.");
    }
}

/*
 * Connects two plugin modules to the host through named properties, named actions and WPF settings
 * panels. PracticeModule owns one practice analyzer, one challenge analyzer and one demonstration
 * capture. It hands them to the engine as analyzers, publishes their status as properties, and
 * forwards button and action requests to them through the engine's Post. Its panels poll that
 * status every 500 ms while loaded. QuickControlsModule publishes snapshots of the context's quick
 * controls and maps step actions to persistence through SaveLater, which prefers the UI thread and
 * falls back to the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>Focused-practice loop with independent baseline/eligibility counting.</summary>
    public sealed class PracticeModule : PluginModule
    {
        /// <summary>
        /// These three instances are shared by the property getters, the panel and CreateAnalyzers,
        /// so the panel reads the same state that the engine updates.
        /// </summary>
        private readonly PracticeAnalyzer _analyzer = new PracticeAnalyzer();
        private readonly ChallengeAnalyzer _challenge = new ChallengeAnalyzer();
        private readonly ChallengeDemonstrationCapture _demonstration = new ChallengeDemonstrationCapture();
        private PluginContext _ctx;
        public override string Name => "Focused practice";
        public override int Order => 310;

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            // Each getter is a lambda evaluated on every read, so the property always reflects the
            // analyzer's current status rather than a value copied at Init.
            ctx.AttachProperty("PracticeState", () => _analyzer.Status.State.ToString());
            ctx.AttachProperty("PracticeFocus", () => _analyzer.Status.Family + " T" + _analyzer.Status.UnitId);
            ctx.AttachProperty("PracticeEligiblePasses", () => _analyzer.Status.Eligible);
            ctx.AttachProperty("PracticeBaselinePasses", () => _analyzer.Status.BaselineEligible);
            ctx.AttachProperty("PracticeWaitingReason", () => _analyzer.Status.Reason);
            ctx.AttachProperty("ChallengeDebrief", () => _challenge.Review.Summary);
            ctx.AttachProperty("ChallengeWaitingReason", () => _challenge.Review.Exclusion);
            ctx.AttachProperty("ChallengeDemonstrationStatus", () => _demonstration.Status);
            // Requests are queued through Engine.Post instead of calling the analyzer directly;
            // when no engine exists, the null-conditional silently drops the request. Start and
            // Resume both map to _analyzer.Start.
            ctx.AddAction("StartPractice", () => ctx.Engine?.Post(_analyzer.Start));
            ctx.AddAction("PausePractice", () => ctx.Engine?.Post(_analyzer.Pause));
            ctx.AddAction("ResumePractice", () => ctx.Engine?.Post(_analyzer.Start));
            ctx.AddAction("StopPractice", () => ctx.Engine?.Post(_analyzer.Cancel));
            ctx.AddAction("AcceptPracticeRecommendation", () => ctx.Engine?.Post(_analyzer.AcceptRecommendation));
        }

        /// <summary>
        /// Returns the module's existing fields rather than new analyzers, which keeps the property
        /// getters and panel bound to the instances the engine drives.
        /// </summary>
        public override IEnumerable<CoachAnalyzer> CreateAnalyzers(PluginContext ctx) => new CoachAnalyzer[] { _analyzer, _demonstration, _challenge };
        public override void ConfigureServices(PluginContext ctx, CoachServices services)
        {
            // The exclusion is only installed when the feedback service is the concrete
            // FeedbackQueue; with any other implementation, practice focus does not filter advice.
            if (services.Feedback is FeedbackQueue feedback)
            {
                feedback.PracticeAdviceExclusion = _analyzer.AdviceExclusion;
            }
        }

        public override UserControl CreatePanel(PluginContext ctx)
        {
            var root = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
            root.Children.Add(ChallengePanel(ctx));
            root.Children.Add(new TextBlock { Text = "FOCUSED PRACTICE", FontWeight = FontWeights.Bold });
            var family = new ComboBox
            {
                ItemsSource = Enum.GetValues(typeof(PracticeFamily)),
                SelectedIndex = (int)_analyzer.Status.Family,
                Margin = new Thickness(0, 8, 0, 8)
            };
            var unit = new TextBox { Text = _analyzer.Status.UnitId.ToString(), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
            root.Children.Add(family);
            root.Children.Add(new TextBlock { Text = "Unit ID (first turn of a linked unit):" });
            root.Children.Add(unit);
            Add(root, "Choose goal / collect baseline", () =>
            {
                // Input that does not parse or is below 1, such as "abc" or "0", shows a message
                // and posts nothing.
                if (!int.TryParse(unit.Text, out int id) || id < 1)
                {
                    MessageBox.Show("Choose a positive mapped unit ID.");
                    return;
                }

                // The family and id are read at click time, so the posted lambda carries plain
                // values instead of reading the ComboBox later.
                PracticeFamily selected = (PracticeFamily)family.SelectedItem;
                ctx.Engine?.Post(() => _analyzer.Choose(selected, id));
            });
            Add(root, "Start / resume", () => ctx.Engine?.Post(_analyzer.Start));
            Add(root, "Accept supported recommendation", () => ctx.Engine?.Post(_analyzer.AcceptRecommendation));
            Add(root, "Pause", () => ctx.Engine?.Post(_analyzer.Pause));
            Add(root, "Stop and retain history", () => ctx.Engine?.Post(_analyzer.Cancel));
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
            root.Children.Add(text);
            root.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Choose a goal while stationary or clear of the next approach. One focus, five comparable baseline passes, then five eligible exercise passes. For a known partial segment, the unit ID is its observed brake-zone ordinal; time/exit comparisons cover the whole observed segment. Unknown identity or missing reference-side signals is excluded. Setup/adaptation experiments pause practice. During an active focus, ordinary advice for other techniques/units is suppressed; urgent corrections, countdowns and independent mutes keep their existing priorities. Completion does not mean mastery." });

            // Polls rather than binds: the timer starts on Loaded and stops on Unloaded, so the
            // status text refreshes only while the control is loaded.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            Action refresh = ()=> {
                var s = _analyzer.Status;
                // The "/5" totals are fixed in the text and match the five baseline and five
                // exercise passes described in the help text.
                text.Text = s.State + ": " + s.Reason + "\nBaseline: " + s.BaselineEligible + "/5; exercise: " + s.Eligible + "/5; excluded: " + s.Excluded +
                    "\nTechnique: " + s.TechniqueOutcome + "\nPerformance: " + s.PerformanceOutcome +
                    "\nExit: " + s.ExitSpeedOutcome + "\nNext focus: " + _analyzer.Recommendation.Reason;
            };
            timer.Tick += (s,e)=>refresh();
            var user = new UserControl { Content = root };
            user.Loaded += (s,e)=>{ refresh(); timer.Start(); };
            user.Unloaded += (s,e)=>timer.Stop();
            return user;
        }
        private FrameworkElement ChallengePanel(PluginContext ctx)
        {
            // Seeds the name, target and endpoint controls from the analyzer's current goal.
            ChallengeGoal saved = _challenge.SelectedGoal;
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            stack.Children.Add(new TextBlock { Text = "LICENSE / CIRCUIT EXPERIENCE DEBRIEF", FontWeight = FontWeights.Bold });
            stack.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Drive a clean short challenge once, then select that retained attempt below. Each comparable retry gets a brake-zone and observed time-loss debrief. The selected run stays fixed until you change it. A personal run is not a gold demonstration." });
            var name = new TextBox { Text = saved.Name, MaxLength = 120, Margin = new Thickness(0,6,0,4) };
            stack.Children.Add(new TextBlock { Text = "Challenge name (required when GT7 track identity is unknown):" }); stack.Children.Add(name);
            // The items come from _challenge.Choices, assigned in refresh. The selection yields
            // each item's SourceId, and the list shows each item's Label.
            var source = new ComboBox { DisplayMemberPath = "Label", SelectedValuePath = "SourceId", Margin = new Thickness(0,4,0,4) };
            stack.Children.Add(new TextBlock { Text = "Comparison run (recent clean segments and the saved selection):" }); stack.Children.Add(source);
            var target = new TextBox { Text = saved.TargetSeconds?.ToString(CultureInfo.CurrentCulture) ?? "", Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
            stack.Children.Add(new TextBlock { Text = "Target seconds from GT7 (optional):" }); stack.Children.Add(target);
            var endpoints = new CheckBox { IsChecked = saved.EndpointsConfirmed, Content = "I verified the segment covers the full challenge start and finish", Margin = new Thickness(0,6,0,4) };
            stack.Children.Add(endpoints);
            Add(stack, "Use selected run as fixed comparison", () => {
                double parsed = 0;
                // Blank input leaves parsed at 0 and is accepted. Otherwise the value must parse
                // in the current culture, be finite, and lie in (0, 3600]: "90.5" gives 90.5,
                // while "0", "3601" and "NaN" are rejected.
                if (!string.IsNullOrWhiteSpace(target.Text) && (!double.TryParse(target.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed <= 0 || parsed > 3600)) { MessageBox.Show("Enter a target between 0 and 3600 seconds, or leave it blank."); return; }
                // A parsed value of 0 can only come from blank input here, so it becomes a null
                // target.
                var goal = new ChallengeGoal { Name = name.Text.Trim(), TargetSeconds = parsed > 0 ? parsed : (double?)null, EndpointsConfirmed = endpoints.IsChecked == true };
                // Falls back to the analyzer's last attempt id when nothing is selected or the
                // selected value is not a string.
                string id = source.SelectedValue as string ?? _challenge.LastAttemptId;
                ctx.Engine?.Post(() => _challenge.SelectReference(id, goal));
            });
            var demo = new StackPanel();
            demo.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Select your clean personal segment first. Enter the exact License/sector above and the conditions below, then arm and play GT7's demonstration from the beginning. Its matching start/finish positions bound capture automatically. Replay pedal timing and official gold results are unverified." });
            TextBox conditions = new TextBox { MaxLength = 500, Margin = new Thickness(0,6,0,4) };
            demo.Children.Add(new TextBlock { Text = "GT7 build, assists and conditions (record from the game):" });
            demo.Children.Add(conditions);
            CheckBox confirmed = new CheckBox { Content = "I am playing this challenge's in-game demonstration", Margin = new Thickness(0,4,0,4) };
            demo.Children.Add(confirmed);
            Add(demo, "Arm demonstration capture", () => {
                string challengeName = name.Text.Trim(), conditionsText = conditions.Text.Trim(); bool demonstrationConfirmed = confirmed.IsChecked == true;
                // Capture bounds are read on the click; a null value means no personal segment is
                // selected yet, so arming is refused.
                LapRecord bounds = _challenge.CaptureBounds;
                if (bounds == null) { MessageBox.Show("Select a retained personal challenge segment first."); return; }
                ctx.Engine?.Post(() => _demonstration.Arm(challengeName, conditionsText, demonstrationConfirmed, bounds));
            });
            // Cancel is invoked directly from the click rather than through Engine.Post.
            Add(demo, "Cancel capture", _demonstration.Cancel);
            TextBlock captureStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
            demo.Children.Add(captureStatus);
            stack.Children.Add(new Expander { Header = "Capture this challenge's demonstration", Content = demo, IsExpanded = false });
            TextBlock review = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0) };
            stack.Children.Add(review);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Remembers the last demonstration source id seen, so RefreshDemonstrations is posted
            // once per new id. For example, going from "" to a new id posts once, and later ticks
            // with the same id post nothing.
            string lastDemo = "";
            Action refresh = () => { captureStatus.Text = _demonstration.Status;
                if (_demonstration.LastSourceId.Length>0 && lastDemo != _demonstration.LastSourceId) { lastDemo=_demonstration.LastSourceId; ctx.Engine?.Post(_challenge.RefreshDemonstrations); }
                review.Text = _challenge.Review.Summary;
                // ItemsSource is reassigned only when Choices returns a different instance,
                // compared by reference. The previous selection is restored by value; with no
                // previous selection, the first item is chosen when any exist.
                if (!ReferenceEquals(source.ItemsSource, _challenge.Choices)) { object selected = source.SelectedValue; source.ItemsSource = _challenge.Choices; if (selected != null) source.SelectedValue = selected; else if (source.Items.Count > 0) source.SelectedIndex = 0; } };
            timer.Tick += (s,e) => refresh();
            stack.Loaded += (s,e) => { refresh(); timer.Start(); };
            stack.Unloaded += (s,e) => timer.Stop();
            return stack;
        }
        /// <summary>
        /// Creates a left-aligned button whose click runs the given action, then appends it to the
        /// panel.
        /// </summary>
        private static void Add(Panel panel, string text, Action action)
        { var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) }; b.Click += (s,e)=>action(); panel.Children.Add(b); }
    }

    /// <summary>Everyday quick controls exposed as plugin properties and actions.</summary>
    public sealed class QuickControlsModule : PluginModule
    {
        private PluginContext _ctx;
        public override string Name => "Everyday controls";
        public override int Order => 5;
        public override SettingsTab PanelTab => SettingsTab.Coaching;
        /// <summary>
        /// Both accessors return null until Init has stored the context.
        /// </summary>
        internal QuickControls Quick => _ctx?.Quick;
        internal PluginContext Context => _ctx;

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            // The quick controls object is captured once at Init. Every property read takes a
            // fresh Snapshot, so values stay current.
            var quick = ctx.Quick;
            ctx.AttachProperty("BrakeCuesMuted", () => quick.Snapshot().BrakeCuesMuted);
            ctx.AttachProperty("CoachingMuted", () => quick.Snapshot().CoachingMuted);
            ctx.AttachProperty("CoachingAvailable", () => quick.Snapshot().CoachingAvailable);
            ctx.AttachProperty("CoachingAmount", () => FeedbackModule.VerbosityName(quick.Snapshot().CoachingAmount));
            ctx.AttachProperty("CoachingAmountLabel", () => QuickControlState.CoachingAmountLabel(quick.Snapshot().CoachingAmount));
            ctx.AttachProperty("BrakeCueStatus", () => quick.Snapshot().BrakeCueStatus);
            ctx.AttachProperty("CoachingStatus", () => quick.Snapshot().CoachingStatus);
            ctx.AttachProperty("CoachingState", () => quick.Snapshot().CoachingStateLabel);
            ctx.AttachProperty("SpeakingRate", () => quick.Snapshot().SpeakingRate);
            ctx.AttachProperty("CueVolumePct", () => quick.Snapshot().CueVolumePct);
            ctx.AttachProperty("VoiceVolumePct", () => quick.Snapshot().VoiceVolumePct);

            // Mute changes do not call SaveLater here. Step actions save only when the step method
            // returns true; volume steps of ±5 pass true, and the others pass false.
            ctx.AddAction("ToggleBrakeCueMute", () => quick.ToggleBrakeCuesMuted());
            ctx.AddAction("MuteBrakeCues", () => quick.SetBrakeCuesMuted(true));
            ctx.AddAction("UnmuteBrakeCues", () => quick.SetBrakeCuesMuted(false));
            ctx.AddAction("ToggleCoachingMute", () => quick.ToggleCoachingMuted());
            ctx.AddAction("MuteCoaching", () => quick.SetCoachingMuted(true));
            ctx.AddAction("UnmuteCoaching", () => quick.SetCoachingMuted(false));
            ctx.AddAction("CoachingAmountMore", () => { if (quick.StepCoachingAmount(1)) SaveLater(false); });
            ctx.AddAction("CoachingAmountLess", () => { if (quick.StepCoachingAmount(-1)) SaveLater(false); });
            ctx.AddAction("SpeakingRateUp", () => { if (quick.StepSpeakingRate(1)) SaveLater(false); });
            ctx.AddAction("SpeakingRateDown", () => { if (quick.StepSpeakingRate(-1)) SaveLater(false); });
            ctx.AddAction("CueVolumeUp", () => { if (quick.StepCueVolumePct(5)) SaveLater(true); });
            ctx.AddAction("CueVolumeDown", () => { if (quick.StepCueVolumePct(-5)) SaveLater(true); });
            ctx.AddAction("VoiceVolumeUp", () => { if (quick.StepVoiceVolumePct(5)) SaveLater(true); });
            ctx.AddAction("VoiceVolumeDown", () => { if (quick.StepVoiceVolumePct(-5)) SaveLater(true); });
        }

        /// <summary>
        /// Links quick controls to the engine's feedback once the engine exists; any feedback that
        /// is not a FeedbackQueue is passed as null by the as-cast.
        /// </summary>
        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine) =>
            ctx.Quick.AttachCoaching(ctx.Feedback as FeedbackQueue);

        /// <summary>
        /// Runs synchronously on the caller's thread: a volume change applies the volume, and any
        /// other change saves settings.
        /// </summary>
        internal void SaveNow(bool volume)
        {
            if (volume) _ctx.Plugin.ApplyVolume();
            else _ctx.SaveSettings();
        }

        /// <summary>
        /// For volume changes, the live apply is tried immediately on the calling thread. The
        /// deferred work then only saves settings when that apply succeeded, and calls ApplyVolume
        /// when it did not.
        /// </summary>
        private void SaveLater(bool volume)
        {
            PluginContext ctx = _ctx;
            // The && short-circuits, so TryApplyLiveVolume is only attempted for volume changes.
            bool applied = volume && ctx.Plugin.TryApplyLiveVolume();
            Action work = () =>
            {
                // Failures are logged as warnings rather than thrown; a null Log falls back to
                // CoachLog.Null.
                try
                {
                    if (volume && !applied) ctx.Plugin.ApplyVolume();
                    else ctx.SaveSettings();
                }
                catch (Exception e)
                { (ctx.Log ?? CoachLog.Null).Warn("Everyday controls: saving settings failed: " + e.Message); }
            };
            // A true result means the work was queued on the UI thread, and nothing else runs
            // here.
            if (UiThread.TryPost(work)) return;
            // Without a UI thread, an unapplied volume change only saves settings on the thread
            // pool, so ApplyVolume is not called on that path.
            if (volume && !applied)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { ctx.SaveSettings(); }
                    catch (Exception e)
                    { (ctx.Log ?? CoachLog.Null).Warn("Everyday controls: saving settings failed: " + e.Message); }
                });
            }
            else
            {
                System.Threading.ThreadPool.QueueUserWorkItem(_ => work());
            }
        }
    }
}

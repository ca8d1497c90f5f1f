/*
 * Shows the setup module's current status and lets the user declare settings and enter per-car
 * setup values. A 500 ms timer, started on Loaded and stopped on Unloaded, calls Refresh. Refresh
 * first reloads the entered-value sheet when the car/physics-era context changes. It then rebuilds
 * the status text, advice cards and journal, but only when the module returns a different status
 * object. The settings controls write straight into _module.Settings and save; the _loading flag
 * keeps their handlers quiet while LoadSettings fills them. Advice buttons and Undo post responses
 * to the module by advice id and never edit the status themselves.
 */
namespace SyvoNor.Plugin
{
    using SyvoNor.Core;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Style = System.Windows.Style;

    /// <summary>
    /// The SetupCoach tab. Deliberately NOT like the other coach tabs: those are live
    /// HUDs, this is a workbench. Current detection, the advice card with its
    /// responses, the "try once" pending state with Undo, the journal.
    ///
    /// It is a READER of <see cref="SetupStatus"/> and a sender of the applied, reverted
    /// and skipped responses. It never substitutes for what is shown: if a number is not
    /// in the status it is not on the screen.
    /// </summary>
    public partial class SetupPanel : UserControl
    {
        private readonly SetupModule _module;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The status object last drawn. Refresh compares it by reference to skip unchanged
        /// redraws, and Undo reads the pending id from it.
        /// </summary>
        private SetupStatus _shown;
        /// <summary>
        /// The "car/era" key the sheet fields were last loaded for. SheetCar is never empty, so the
        /// first Refresh always differs from this empty start and loads the sheet.
        /// </summary>
        private string _sheetContext = "";
        /// <summary>
        /// True while LoadSettings fills the controls. The change handlers check it so that
        /// programmatic selections are not saved back as user edits.
        /// </summary>
        private bool _loading;

        public SetupPanel(SetupModule module)
        {
            _module = module;
            InitializeComponent();

            // The items are the enum values themselves, so SelectedItem is a boxed SetupSetting,
            // which LoadSheet and SaveSheet_Click test with "is".
            SheetSetting.ItemsSource = Enum.GetValues(typeof(SetupSetting));
            SheetSetting.SelectedItem = SyvoNor.Core.SetupSetting.BrakeBalance;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Ticks pass false, so a tick redraws only when the module hands out a new status
            // object.
            _timer.Tick += delegate { Refresh(false); };
            LoadSettings();
        }

        private void LoadSettings()
        {
            // Filling the combos and checkbox raises their change events. The flag makes those
            // handlers return early, and finally clears it even if filling throws.
            _loading = true;
            try
            {
                var s = _module.Settings;
                EnabledCheck.IsChecked = s.SetupAdvisorEnabled;
                // Each item's Tag carries the enum as an int, and Fill selects the item matching
                // the stored setting.
                Fill(RegulationCombo, (int)s.SetupRegulation,
                    Item("Auto (restrictions unknown)", (int)SetupRegulation.Auto),
                    Item("Free", (int)SetupRegulation.Free),
                    Item("Suspension, differential and brake balance",
                        (int)SetupRegulation.SuspensionDiffBrakeBalance),
                    Item("Brake balance only",
                        (int)SetupRegulation.BrakeBalanceOnly),
                    Item("Fixed (no changes)", (int)SetupRegulation.Fixed));
                Fill(CountersteerCombo, (int)s.AssistCountersteer,
                    Item("Not declared", (int)AssistLevel.Unknown),
                    Item("Off", (int)AssistLevel.Off),
                    Item("Weak", (int)AssistLevel.Weak),
                    Item("Strong", (int)AssistLevel.Strong));
                Fill(AbsCombo, (int)s.AssistAbs,
                    Item("Not declared", (int)AbsSetting.Unknown),
                    Item("Off", (int)AbsSetting.Off),
                    Item("Weak", (int)AbsSetting.Weak),
                    Item("Default", (int)AbsSetting.Default));
                Fill(AsmCombo, (int)s.AssistAsm,
                    Item("Not declared", (int)AssistToggle.Unknown),
                    Item("Off", (int)AssistToggle.Off),
                    Item("On", (int)AssistToggle.On));

                // Show the rule status, not the whole document: one honest line.
                string report = _module.RulesReport ?? "";
                // Only the first line of the report is kept. For example, "Rules loaded\nDetails"
                // shows "Rules loaded", and a report with no newline is shown whole.
                int nl = report.IndexOf('\n');
                RulesText.Text = nl < 0 ? report : report.Substring(0, nl);
            }
            finally
            {
                _loading = false;
            }
            // Forced so the status is drawn even if it is the same object already in _shown.
            Refresh(true);
        }

        private static ComboBoxItem Item(string text, int value)
        {
            return new ComboBoxItem { Content = text, Tag = value };
        }

        /// <summary>
        /// Rebuilds the list and selects the item whose Tag equals selected; if several match, the
        /// last one wins. When nothing matches, such as a stored value missing from the list, the
        /// first item is selected instead.
        /// </summary>
        private static void Fill(ComboBox combo, int selected, params ComboBoxItem[] items)
        {
            combo.Items.Clear();
            foreach (var item in items)
            {
                combo.Items.Add(item);
                if ((int)item.Tag == selected)
                {
                    combo.SelectedItem = item;
                }
            }
            if (combo.SelectedIndex < 0)
            {
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns 0 when nothing is selected, and the callers cast that 0 to their enum.
        /// </summary>
        private static int Selected(ComboBox combo)
        {
            var item = combo.SelectedItem as ComboBoxItem;
            return item == null ? 0 : (int)item.Tag;
        }

        // ------------------------------------------------------------------
        // Settings

        private void EnabledCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            // An indeterminate (null) checkbox state is stored as false, the same as unchecked.
            _module.Settings.SetupAdvisorEnabled = EnabledCheck.IsChecked.GetValueOrDefault();
            _module.SaveSettings();
        }

        private void RegulationCombo_SelectionChanged(object sender,
                                                      SelectionChangedEventArgs e)
        {
            // Ignores a change that leaves nothing selected, so the fallback 0 from Selected is
            // never stored.
            if (_loading || RegulationCombo.SelectedItem == null)
            {
                return;
            }
            // The declared regulation, stored in settings.
            _module.Settings.SetupRegulation = (SetupRegulation)Selected(RegulationCombo);
            _module.SaveSettings();
        }

        /// <summary>
        /// One handler serves all three assist combos. Each call rewrites all three settings from
        /// their current selections, not only the one that changed.
        /// </summary>
        private void AssistCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            // Declared aids, never auto-detected: the console never reports them.
            _module.Settings.AssistCountersteer = (AssistLevel)Selected(CountersteerCombo);
            _module.Settings.AssistAbs = (AbsSetting)Selected(AbsCombo);
            _module.Settings.AssistAsm = (AssistToggle)Selected(AsmCombo);
            _module.SaveSettings();
        }

        // ------------------------------------------------------------------
        // Actions

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the status last drawn rather than fetching a new one, so the revert targets the
            // pending id the user actually saw.
            var s = _shown;
            if (s != null && !string.IsNullOrEmpty(s.PendingAdviceId))
            {
                _module.PostReverted(s.PendingAdviceId);
            }
        }

        // ------------------------------------------------------------------
        // Lifecycle / refresh

        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            // Forced so the panel is current before the first timer tick.
            Refresh(true);
            _timer.Start();
        }

        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        private void Refresh(bool force)
        {
            // With no car key and an empty era this gives "car-unknown/". Any change to car or era
            // reloads the sheet fields, and this step and the pipeline note run on every tick,
            // before the status check.
            string sheetContext = SheetCar + "/" + SheetEra;
            if (sheetContext != _sheetContext) { _sheetContext = sheetContext; LoadSheet(); }
            // The pipeline note only shows while v2 is not in charge.
            PipelineText.Visibility = _module.V2Active
                ? Visibility.Collapsed
                : Visibility.Visible;

            var s = _module.Status();
            // An unforced call stops here when Status() returned the same object as last time,
            // leaving all the text and cards untouched.
            if (!force && ReferenceEquals(s, _shown))
            {
                return;
            }
            _shown = s;

            // With no status, every field and list is cleared and the Undo button hidden.
            if (s == null)
            {
                TrackCarText.Text = "";
                SummaryText.Text = "No clean lap analysed yet.";
                PendingText.Text = "None.";
                VerifyText.Text = "";
                UndoButton.Visibility = Visibility.Collapsed;
                BrakeBalanceText.Text = "";
                AdviceList.Children.Clear();
                JournalList.Children.Clear();
                return;
            }

            TrackCarText.Text = s.TrackCarText;
            // The disabled message takes precedence over any handling summary.
            SummaryText.Text = !s.Enabled
                ? "The setup advisor is off."
                : string.IsNullOrEmpty(s.HandlingSummary)
                    ? "No handling symptom confirmed yet."
                    : s.HandlingSummary;
            PendingText.Text = string.IsNullOrEmpty(s.PendingChange)
                ? "None."
                : s.PendingChange;
            VerifyText.Text = s.VerifyText;
            // Undo is only offered while there is a pending advice id, matching the guard in
            // UndoButton_Click.
            UndoButton.Visibility = string.IsNullOrEmpty(s.PendingAdviceId)
                ? Visibility.Collapsed
                : Visibility.Visible;
            BrakeBalanceText.Text = s.BrakeBalanceText;

            BuildAdvice(s);
            BuildJournal(s);
        }

        private void BuildAdvice(SetupStatus s)
        {
            AdviceList.Children.Clear();
            if (s.Advice.Length == 0)
            {
                // The placeholder explanation appears only while the advisor is enabled; otherwise
                // the list shows an empty line.
                AdviceList.Children.Add(new TextBlock
                {
                    Text = s.Enabled
                        ? "No suggestion yet: a symptom must show on 2 of the last 3 clean laps."
                        : "",
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            for (int i = 0; i < s.Advice.Length; i++)
            {
                var advice = s.Advice[i];
                var card = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };

                // Reverted advice keeps its text but gets a prefix saying the change made things
                // worse.
                string title =
                    (advice.Status == AdviceStatus.Reverted
                        ? "Worse after the change. "
                        : "")
                    + advice.Text;
                card.Children.Add(new TextBlock
                {
                    Text = title,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                // Evidence is appended only when the advice has a symptom and that symptom's
                // evidence is non-empty.
                card.Children.Add(Small("Confidence: "
                    + advice.Confidence.ToString()
                    + (advice.Symptom != null && advice.Symptom.Evidence.Length > 0
                        ? ". " + advice.Symptom.Evidence : "")));

                // The numbers the one-step target is computed from, so the bound is
                // checkable on the screen. Null means they are missing: the advice then
                // said so explicitly.
                SetupSheetValue sheetValue = advice.Rule == null ? null : SetupSheet.Load(_module.Context.Store, SheetCar, SheetEra, advice.Rule.Setting);
                SetupAdjustment adj = SetupAdjustment.Describe(advice.Rule, sheetValue, _module.Settings.SetupRegulation, sheetValue == null ? null : sheetValue.GameVersion);
                card.Children.Add(Small(adj.Text));
                // The rule's caveat is shown only when it is non-empty.
                if (advice.Rule != null && advice.Rule.Caveat.Length > 0)
                {
                    card.Children.Add(Small("Caveat: " + advice.Rule.Caveat));
                }
                // AlternativeText is indexed in step with Advice. The bounds check lets it be
                // shorter, and empty entries are skipped.
                if (i < s.AlternativeText.Length && s.AlternativeText[i].Length > 0)
                {
                    card.Children.Add(Small("Alternative: " + s.AlternativeText[i]));
                }

                // The responses. Only the valid ones are offered.
                var buttons = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // Each button's lambda captures this card's id, so every response is posted for
                // the advice it was drawn under.
                string adviceId = advice.Id;
                // Reverted advice offers Undo (PostReverted) or Keep it (PostSkipped). Pending
                // advice offers the second-step Applied or Stop experiment. Any other status
                // offers Applied or Skip.
                if (advice.Status == AdviceStatus.Reverted)
                {
                    buttons.Children.Add(Button("Undo",
                        () => _module.PostReverted(adviceId)));
                    buttons.Children.Add(Button("Keep it",
                        () => _module.PostSkipped(adviceId)));
                }
                else if (advice.Status == AdviceStatus.Pending)
                {
                    buttons.Children.Add(Button("Applied (step 2)",
                        () => _module.PostApplied(adviceId)));
                    buttons.Children.Add(Button("Stop experiment",
                        () => _module.PostSkipped(adviceId)));
                }
                else
                {
                    var applied = Button(adj.Experimental
                        ? "Applied experiment"
                        : "Applied",
                        () => _module.PostApplied(adviceId));
                    // Applied is greyed out when Describe finds the change not applicable, and the
                    // tooltip then carries its restriction text.
                    applied.IsEnabled = adj.Applicable;
                    applied.ToolTip = adj.Restriction;
                    buttons.Children.Add(applied);
                    buttons.Children.Add(Button("Skip",
                        () => _module.PostSkipped(adviceId)));
                }
                card.Children.Add(buttons);

                AdviceList.Children.Add(card);
            }
        }

        private void BuildJournal(SetupStatus s)
        {
            JournalList.Children.Clear();
            if (s.Journal.Length == 0)
            {
                JournalList.Children.Add(Small("No setup changes recorded for this track and car."));
                return;
            }
            // Most recent first, capped: an evening at one track must not bury the rest.
            const int Cap = 10;
            int shown = 0;
            // Walks from the last entry backwards. For example, 25 entries show indices 24 down to
            // 15.
            for (int i = s.Journal.Length - 1; i >= 0 && shown < Cap; i--, shown++)
            {
                var entry = s.Journal[i];
                // The UTC time is converted to local time and formatted with the invariant
                // culture, so the layout does not depend on the user's locale.
                JournalList.Children.Add(Small(entry.Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                    + "  " + entry.Status
                    + "  " + entry.Note));
            }
        }

        private TextBlock Small(string text)
        {
            var block = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // TryFindResource returns null instead of throwing, so a missing "Small" style just
            // leaves the default TextBlock style.
            object style = TryFindResource("Small");
            if (style is Style) block.Style = (Style)style;
            return block;
        }

        // ------------------------------------------------------------------
        // Entered setup values only — no number is ever read from the game or invented.

        private string SheetCar { get { return _module.Context.Engine == null || _module.Context.Engine.Services == null || _module.Context.Engine.Services.References == null || _module.Context.Engine.Services.References.Car == null || _module.Context.Engine.Services.References.Car.Key == null ? "car-unknown" : _module.Context.Engine.Services.References.Car.Key; } }
        /// <summary>
        /// The era is empty when the engine, its services or PhysicsEra is missing.
        /// </summary>
        private string SheetEra { get { return _module.Context.Engine != null && _module.Context.Engine.Services != null ? (_module.Context.Engine.Services.PhysicsEra ?? "") : ""; } }
        /// <summary>
        /// Ignores selection changes raised while settings are being loaded.
        /// </summary>
        private void SheetSetting_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading) LoadSheet(); }
        private void LoadSheet()
        {
            // Falls back to BrakeBalance when the selection is not a SetupSetting.
            var setting = SheetSetting.SelectedItem is SyvoNor.Core.SetupSetting ? (SyvoNor.Core.SetupSetting)SheetSetting.SelectedItem : SyvoNor.Core.SetupSetting.BrakeBalance;
            var value = SetupSheet.Load(_module.Context.Store, SheetCar, SheetEra, setting);
            SheetUnit.Text = SetupAdjustment.Menu(setting) + " (" + SetupAdjustment.Unit(setting) + "). Requires " + SetupAdjustment.Prerequisite(setting);
            // With no saved value the fields are cleared. Saved numbers show up to three decimals
            // with a point, so 52.5 shows as "52.5".
            SheetCurrent.Text = value == null ? "" : value.Current.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            SheetMin.Text = value == null ? "" : value.Min.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            SheetMax.Text = value == null ? "" : value.Max.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            SheetVersion.Text = value == null ? "" : value.GameVersion;
            SheetPart.IsChecked = value != null && value.PartInstalled;
            SheetStatus.Text = "Context: " + SheetCar + " / physics " + SheetEra + ". Original values are retained in the applied-change journal.";
        }
        private void SaveSheet_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved without a SetupSetting selected.
            if (!(SheetSetting.SelectedItem is SyvoNor.Core.SetupSetting)) return;
            var setting = (SyvoNor.Core.SetupSetting)SheetSetting.SelectedItem;
            double cur, min, max;
            // All three fields must parse with invariant Float rules. "52,5" fails because
            // thousands separators are not allowed, and the user is told to use decimal points.
            // Min and max are not compared with each other or with the current value here.
            if (!double.TryParse(SheetCurrent.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out cur) || !double.TryParse(SheetMin.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out min) || !double.TryParse(SheetMax.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out max)) { SheetStatus.Text = "Enter the current value and actual car-specific limits using decimal points."; return; }
            // After saving, a forced Refresh redraws the advice cards so their adjustment text
            // uses the new values. Any exception from Save is shown in the status line instead of
            // the success text.
            try { SetupSheet.Save(_module.Context.Store, SheetCar, SheetEra, setting, new SetupSheetValue { Current = cur, Min = min, Max = max, PartInstalled = SheetPart.IsChecked.GetValueOrDefault(), GameVersion = SheetVersion.Text.Trim() }); SheetStatus.Text = "Entered values saved for " + SheetCar + " / " + SheetEra + ". No change was made in GT7."; Refresh(true); }
            catch (Exception x) { SheetStatus.Text = "Values not saved: " + x.Message; }
        }

        /// <summary>
        /// Wraps the Action in a Click handler; the right margin spaces buttons placed side by
        /// side.
        /// </summary>
        private static Button Button(string text, Action click)
        {
            var b = new Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 12, 0)
            };
            b.Click += delegate { click(); };
            return b;
        }
    }
}

/*
 * Runs a first-run setup check that covers the live connection, an aligned reference, and whether
 * the driver heard a beep, spoken words and a driving cue, and publishes its state as properties
 * and a settings panel. The engine hooks only set the running and moving flags and record two UTC
 * tick stamps: one when telemetry is fresh and one when an unmuted corner cue plays. The panel's
 * 500 ms dispatcher timer reads those stamps and passes new cues and audio-setting changes to
 * SetupReadiness, so all flow work stays on the UI thread. Buttons drive the flow through request,
 * confirm, finish, skip and rerun, and also export a local report or prepare a recovery command.
 * Init must run before the properties or panel are used, because it creates _flow and stores _ctx.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SyvoNor.Core;
using GameReaderCommon;

namespace SyvoNor.Plugin
{
    public sealed class ReadinessModule : PluginModule
    {
        SetupReadiness _flow; PluginContext _ctx;
        /// <summary>
        /// UTC tick stamps are written by the engine thread with Interlocked.Exchange and read by
        /// the UI thread with Interlocked.Read, so the 64-bit values are never torn. A _cueTicks
        /// value of 0 means no cue has been seen yet.
        /// </summary>
        long _freshTicks; long _cueTicks;
        /// <summary>
        /// Both flags are written on the engine thread and read by the panel's buttons, so they are
        /// volatile to make each write visible across threads.
        /// </summary>
        volatile bool _running;
        volatile bool _moving;
        public override string Name { get { return "Setup and recovery"; } }
        public override int Order { get { return 300; } }
        public override SettingsTab PanelTab { get { return SettingsTab.Diagnostics; } }
        public bool NeedsSetup { get { return _flow != null && !_flow.Completed && !_flow.Skipped; } }
        /// <summary>
        /// Fresh needs three things: the game running, an adapter status that starts with "ok("
        /// (ordinal compare), and a freshness stamp younger than 3 s. For example, a stamp 2.5 s
        /// old counts as fresh and one 3.1 s old does not.
        /// </summary>
        bool Fresh { get { return _running && _ctx.Plugin.Adapter?.StatusText?.StartsWith("ok(", StringComparison.Ordinal) == true && DateTime.UtcNow.Ticks - Interlocked.Read(ref _freshTicks) < TimeSpan.FromSeconds(3).Ticks; } }
        /// <summary>
        /// With no engine, null snapshot and partial-attempt values go to WaitingReason, and the
        /// flow decides the text.
        /// </summary>
        string Reason { get { return _flow.WaitingReason(_ctx.Engine?.Snapshot, _ctx.Engine?.Board?.Get<PartialAttemptStatus>(), Fresh); } }
        public override void Init(PluginContext ctx)
        {
            _ctx=ctx;
            _flow=new SetupReadiness(ctx.Store);
            ctx.AttachProperty("SetupWaitingReason", () => Reason);
            ctx.AttachProperty("SetupCompleted", () => _flow.Completed);
        }
        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine)
        {
            // The cue observer only records the time of an unmuted corner cue.
            // It never performs speech or storage work on its hot engine thread.
            ctx.Quick.CueObserver=(Action<Cue,bool>)Delegate.Combine(ctx.Quick.CueObserver, new Action<Cue,bool>((cue,muted)=>{ if(cue==Cue.Long && !muted) Interlocked.Exchange(ref _cueTicks, DateTime.UtcNow.Ticks); }));
        }
        /// <summary>
        /// Clearing _moving when the game stops keeps a true value from the last driving frame from
        /// blocking the beep and speech tests.
        /// </summary>
        public override void BeforeEngineUpdate(PluginContext ctx, GameData data) { _running=data.GameRunning && data.NewData!=null; if(!_running) _moving=false; }
        /// <summary>
        /// Starting at int.MinValue makes the first frame differ from the stored packet id, so it
        /// refreshes the stamp.
        /// </summary>
        int _packet=int.MinValue;
        public override void AfterEngineUpdate(PluginContext ctx, GameData data, TelemetryFrame f)
        {
            // A new packet, or a frame without scalar channel flags, refreshes the freshness stamp.
            _moving=f.OnTrack && !f.Paused && !f.GameInMenu && !f.GameReplay && f.SpeedMs>1.0;
            // If Tier A flags are present and the packet id repeats, the stamp is not renewed, so
            // Fresh lapses after 3 s of repeated packets.
            if((f.Channels & TelemetryChannels.TierAChannels)==0 || f.PacketId!=_packet) Interlocked.Exchange(ref _freshTicks, DateTime.UtcNow.Ticks);
            _packet=f.PacketId;
        }
        public override UserControl CreatePanel(PluginContext ctx)
        {
            var root=new StackPanel{Margin=new Thickness(0,0,0,24)};
            root.Children.Add(new TextBlock{Text="SETUP AND RECOVERY",FontWeight=FontWeights.Bold});
            var ready=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)}; root.Children.Add(ready);
            var outcome=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,12)};
            // These values are captured per panel. lastAudio starts empty, so the first refresh of
            // each new panel calls AudioConfigurationChanged once.
            long lastCue=0; string lastAudio="";
            var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)};
            Action refresh=delegate {
                // The signature joins the output status and five speech settings. A change in any
                // one of them differs from lastAudio and notifies the flow once.
                string audio=ctx.Plugin.AudioStatus+":"+ctx.Settings.Volume+":"+ctx.Settings.SpeechVolume+":"+ctx.Settings.SpeechEnabled+":"+ctx.Settings.VoicePersona+":"+ctx.Settings.SpeechRate;
                if(audio!=lastAudio){ lastAudio=audio; _flow.AudioConfigurationChanged(); }
                // The check for seen>0 skips the unset stamp. The stored ticks are turned back
                // into a UTC DateTime, which becomes the request time of the cue.
                long seen=Interlocked.Read(ref _cueTicks); if(seen!=lastCue && seen>0){ lastCue=seen; _flow.Requested("cue", new DateTime(seen,DateTimeKind.Utc)); }
                ready.Text=(_flow.Completed?"Setup saved. ":_flow.Skipped?"Setup skipped; rerun any time. ":"Check connection, audio and your first cue. ")+Reason+"\nBeep heard: "+_flow.BeepHeard+"; speech heard: "+_flow.SpeechHeard+"; cue heard: "+_flow.CueHeard+"\n"+ctx.Plugin.Recovery.BudgetStatus;
            };
            timer.Tick+=delegate{ refresh(); };
            var panel=new UserControl{Content=root};
            // Keep readiness current without a restart.  Never query audio
            // output or update settings from the per-frame engine path.
            panel.Loaded+=delegate{ refresh(); timer.Start(); }; panel.Unloaded+=delegate{ timer.Stop(); };
            Add(root,"Rerun setup",delegate{ _flow.Rerun(); outcome.Text="Saved settings and references are retained."; refresh(); });
            Add(root,"Skip for now",delegate{ _flow.Skip(); refresh(); });
            // The request is recorded before TestBeep, so a later confirmation is matched against
            // this request time.
            Add(root,"Test beep",delegate{
                if(_moving){ outcome.Text="Stop driving before the audio test."; return; }
                _flow.Requested("beep", DateTime.UtcNow); ctx.Plugin.TestBeep(); outcome.Text="Beep requested on the selected output. Confirm only if you hear it.";
            });
            // The text shown comes from whether the flow accepts this confirmation, and refresh
            // then updates the heard flags.
            Add(root,"I heard the beep",delegate{ outcome.Text=_flow.ConfirmHeard("beep", DateTime.UtcNow)?"Beep hearing confirmed for this check.":"Request a new beep test first."; refresh(); });
            var speech=new Button{Content="Test speech",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,4,0,4)};
            speech.Click+=async delegate {
                if(_moving){ outcome.Text="Stop driving before the speech test."; return; }
                // The player is null if no FeedbackModule is loaded or it has no player, and both
                // cases lead to the message below.
                var personaPlayer=ctx.Plugin.Modules.OfType<FeedbackModule>().FirstOrDefault()?.PersonaPlayer;
                if(personaPlayer==null){ outcome.Text="Speech requires the v2 pipeline."; return; }
                speech.IsEnabled=false;
                try{
                    var message=new FeedbackMessage("test:setup", FeedbackTopic.System, FeedbackPriority.Advice, false, -1, 0, "Turn 3: brake 10 metres earlier.", "Speech test", 0, 10000, FeedbackWindow.Any, Earcon.None, true, 0, "");
                    personaPlayer.Prepare(message);
                    // Wait off the dispatcher for the prepared message, then
                    // give up if the car started moving meanwhile.
                    bool prepared=await System.Threading.Tasks.Task.Run(delegate{
                        // This polls on a thread-pool thread up to 100 times with 100 ms sleeps,
                        // about 10 s in all, so the dispatcher stays responsive.
                        for(int i=0;i<100;i++){ if(personaPlayer.IsReady(message)) return true; Thread.Sleep(100); }
                        return false; });
                    // _moving is checked again after the await because the car may have started
                    // moving during the wait.
                    if(!prepared || _moving){ outcome.Text="Speech test did not become ready while stationary; retry or inspect Diagnostics."; return; }
                    personaPlayer.DurationMs(message); var receipt=personaPlayer.PlayWithReceipt(message);
                    // A test counts only if audio was submitted as speech. A fallback delivery
                    // mode is reported and not recorded.
                    if(!receipt.Submitted || receipt.Mode!=FeedbackDeliveryMode.Speech){ outcome.Text="Speech test did not submit spoken audio: "+receipt.Status; return; }
                    // Only a submitted spoken readback counts as a speech request.
                    _flow.Requested("speech", DateTime.UtcNow); outcome.Text="Speech submitted: "+receipt.Status+". Confirm only if you heard spoken words.";
                }catch(Exception ex){ outcome.Text="Speech test failed: "+ex.Message; } finally { speech.IsEnabled=true; }
            };
            root.Children.Add(speech);
            Add(root,"I heard the speech",delegate{ outcome.Text=_flow.ConfirmHeard("speech", DateTime.UtcNow)?"Speech hearing confirmed for this check.":"Request a new speech test first."; refresh(); });
            // Refreshing first passes any cue stamped since the last timer tick to the flow before
            // the confirmation is checked.
            Add(root,"I heard the driving cue",delegate{ refresh(); outcome.Text=_flow.ConfirmHeard("cue", DateTime.UtcNow)?"Cue hearing confirmed.":"Wait for a new unmuted driving cue, then confirm within 30 seconds."; refresh(); });
            // Finish gets the same snapshot, partial-attempt status and freshness inputs as
            // Reason, so the panel text and the finish decision agree.
            Add(root,"Finish setup",delegate{ outcome.Text=_flow.Finish(ctx.Engine?.Snapshot, ctx.Engine?.Board?.Get<PartialAttemptStatus>(), Fresh)?"Setup complete. Returning users can skip or rerun it.":"Finish the live connection, aligned reference and hearing checks first."; refresh(); });
            Add(root,"Export local diagnostics",delegate{
                var dialog=new SaveFileDialog{Filter="Text report|*.txt",FileName="SyvoNor-readiness.txt"};
                if(dialog.ShowDialog()!=true)return;
                // The export is an explicit local save only.  No network,
                // capture payload, telemetry history or credential is read.
                File.WriteAllText(dialog.FileName,"SyvoNor setup diagnostics\n"+ctx.Provenance+"\n"+ready.Text+"\nAudio: "+ctx.Plugin.AudioStatus+"\nNo captures, journals, keys or unrelated files included. Hearing flags are explicit driver confirmations for this check.");
                outcome.Text="Local report exported. Nothing was uploaded.";
            });
            Add(root,"Prepare stopped-host recovery",delegate{
                // Snapshots are .zip files, and the dialog starts in the backup folder that the
                // panel text describes.
                var dlg=new OpenFileDialog{Filter="Personal-data snapshot|*.zip", InitialDirectory=Path.Combine(ctx.SimHubFolder,"PluginsData","Common","SyvoNor-backups")};
                if(dlg.ShowDialog()!=true)return;
                // Preflight verification runs now; replacement happens in a
                // separate process after SimHub exits.
                int files=PersonalDataRecovery.Validate(dlg.FileName).Length;
                // The helper runs as a separate process. This button only builds the command and
                // does not start it.
                string helper=Path.Combine(ctx.PluginFolder,"recovery","SyvoNor.Recovery.exe");
                // Each argument is wrapped in PowerShell single quotes, with embedded quotes
                // doubled. For example, a folder named It's becomes 'It''s'. The leading & invokes
                // the quoted path as a command.
                string cmd="& '"+helper.Replace("'","''")+"' '"+ctx.SimHubFolder.Replace("'","''")+"' '"+dlg.FileName.Replace("'","''")+"'";
                outcome.Text="Verified snapshot: "+files+" personal-data files. Close SimHub, then run this command in PowerShell and restart afterwards. Current data is backed up first; prior data/settings retained.\n"+cmd;
            });
            root.Children.Add(outcome);
            root.Children.Add(new TextBlock{TextWrapping=TextWrapping.Wrap,Text="Before each different build's first write, a digest-verified personal-data backup is retained in PluginsData/Common/SyvoNor-backups. Captures and logs are excluded. Recovery runs with SimHub closed using SyvoNor.Recovery; it backs up current data first and preserves the previous tree. See README. Manual DLL copying cannot snapshot before files are replaced; startup backup protects personal data before this plugin writes."});
            return panel;
        }
        /// <summary>
        /// Every button built here catches exceptions from its action and shows them in a message
        /// box, so a failing handler does not escape the click event.
        /// </summary>
        static void Add(Panel page,string label,Action action){var button=new Button{Content=label,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,4,0,4)};button.Click+=delegate{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"SyvoNor");}};page.Children.Add(button);}
    }
}

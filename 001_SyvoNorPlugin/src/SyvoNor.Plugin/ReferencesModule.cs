/*
 * Loads the data pack at Init and publishes it into the context slots. It then attaches read-only
 * properties that pull car, track, reference and partial-attempt status from the current status
 * board and fall back to defaults while no board exists. ConfigureServices builds the
 * ReferenceManager from the pack and stores, and picks the physics era. The board comes from the
 * services or from the engine once it is created. A CycleReferencePick action only sets a flag;
 * the next BeforeEngineUpdate advances the pick and saves settings off the calling thread. Init
 * must precede ConfigureServices, because the manager is built from _pack.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using GameReaderCommon;
using SyvoNor.Core;

namespace SyvoNor.Plugin
{
    /// <summary>
    /// References module: loads the data pack, builds the reference manager
    /// and exposes the reference status as properties.
    /// </summary>
    public sealed class ReferencesModule : PluginModule
    {
        /// <summary>
        /// The enum names are cached once, and PickName indexes them by the enum's integer value.
        /// </summary>
        static readonly string[] PickNames = Enum.GetNames(typeof(ReferencePick));
        /// <summary>
        /// The pack starts as DataPack.Empty, so Pack is never null before Init.
        /// </summary>
        DataPack _pack = DataPack.Empty;
        string _packText = "none";
        ReferenceManager _manager;
        /// <summary>
        /// The board is written from ConfigureServices or OnEngineCreated and read by property
        /// getters on other threads, hence volatile.
        /// </summary>
        volatile StatusBoard _board;
        /// <summary>
        /// Set by the CycleReferencePick action and consumed on the next engine update.
        /// </summary>
        volatile bool _cyclePickRequested;
        PluginContext _ctx;
        ImportedReferenceCatalog _catalog;

        public override string Name { get { return "References"; } }
        public override int Order { get { return 10; } }
        public override SettingsTab PanelTab { get { return SettingsTab.References; } }
        internal DataPack Pack { get { return _pack; } }
        internal ReferenceManager Manager { get { return _manager; } }
        /// <summary>
        /// Uses the manager's catalog once the manager exists. Before that, a catalog is built from
        /// the store on first use and cached in _catalog.
        /// </summary>
        internal ImportedReferenceCatalog ImportedCatalog { get { var manager=_manager; if(manager!=null)return manager.ImportedCatalog; var cached=_catalog; if(cached==null)_catalog=cached=new ImportedReferenceCatalog(_ctx.Store){Log=_ctx.Log}; return cached; } }
        internal StatusBoard Board { get { return _board; } }
        internal PluginContext Context { get { return _ctx; } }

        public override void Init(PluginContext ctx)
        {
            _ctx = ctx;
            string report;
            _pack = DataPackLoader.Load(ctx.BundledData, ctx.DownloadedData, out report);
            // An empty pack version shows as "none". Otherwise the text is the version followed by
            // the source folder in parentheses.
            _packText = _pack.PackVersion.Length == 0 ? "none" : _pack.PackVersion + " (" + _pack.SourceFolder + ")";
            ctx.Log.Info("data pack\n" + report);
            ctx.Slots.Set(_pack);
            // A legacy brake-point source is supplied when none was set earlier, so the manager
            // always receives a source.
            if(ctx.BrakePoints==null)ctx.BrakePoints=new LegacyBrakePointSource();
            // Reference state is exposed as properties from plugin start so
            // an unset board reports defaults rather than throwing.
            ctx.AttachProperty("CarName", () => Get<CarLiveStatus>()?.CarName ?? "");
            ctx.AttachProperty("CarCode", () => Get<CarLiveStatus>()?.CarCode ?? -1);
            ctx.AttachProperty("CarKey", () => Get<CarLiveStatus>()?.CarKey ?? "");
            ctx.AttachProperty("TrackName", () => Get<IdentityStatus>()?.TrackName ?? "");
            ctx.AttachProperty("TrackKey", () => Get<IdentityStatus>()?.TrackKey ?? "unknown");
            ctx.AttachProperty("TrackMatch", () => Get<IdentityStatus>()?.MatchQuality ?? "None");
            ctx.AttachProperty("ReferenceKind", () => Get<ReferenceStatus>()?.ActiveKind ?? "None");
            // With no status yet, the pick name comes from the saved setting instead of a fixed
            // default.
            ctx.AttachProperty("ReferencePick", () => Get<ReferenceStatus>()?.Pick ?? PickName(ctx.Settings.ReferencePick));
            ctx.AttachProperty("ReferenceSource", () => Get<ReferenceStatus>()?.Source ?? "");
            ctx.AttachProperty("PartialAttemptArmed", () => Get<PartialAttemptStatus>()?.Armed ?? false);
            ctx.AttachProperty("PartialAttemptSource", () => Get<PartialAttemptStatus>()?.SourceId ?? "");
            ctx.AttachProperty("PartialAttemptConfidence", () => Get<PartialAttemptStatus>()?.Confidence ?? "None");
            ctx.AttachProperty("PartialAttemptWaitingReason", () => Get<PartialAttemptStatus>()?.WaitingReason ?? "Drive a clean segment with a brake point");
            ctx.AttachProperty("ReferenceLapMs", () => Get<ReferenceStatus>()?.ActiveLapMs ?? -1);
            ctx.AttachProperty("ReferenceLapTime", () => Get<ReferenceStatus>()?.ActiveLapText ?? "");
            ctx.AttachProperty("ReferenceIsStale", () => Get<ReferenceStatus>()?.IsStale ?? false);
            ctx.AttachProperty("OwnBestLapMs", () => Get<ReferenceStatus>()?.OwnBestLapMs ?? -1);
            ctx.AttachProperty("CompositeLapMs", () => Get<ReferenceStatus>()?.CompositeLapMs ?? -1);
            ctx.AttachProperty("CapturedLapMs", () => Get<ReferenceStatus>()?.CapturedLapMs ?? -1);
            ctx.AttachProperty("TargetLapMs", () => Get<ReferenceStatus>()?.TargetLapMs ?? -1);
            ctx.AttachProperty("HasTarget", () => Get<ReferenceStatus>()?.HasTarget ?? false);
            ctx.AttachProperty("LastLapMs", () => Get<ReferenceStatus>()?.LastLapMs ?? -1);
            ctx.AttachProperty("LastLapClean", () => Get<ReferenceStatus>()?.LastLapClean ?? false);
            ctx.AttachProperty("LastLapTimeSource", () => Get<ReferenceStatus>()?.LastLapSource ?? "Unknown");
            // The gap values go through Signed, so a missing, NaN or infinite value reads as 0.
            ctx.AttachProperty("GapToTargetMs", () => Signed(Get<ReferenceStatus>()?.GapToTargetMs, 0));
            ctx.AttachProperty("GapToTargetPct", () => Signed(Get<ReferenceStatus>()?.GapToTargetPct, 2));
            ctx.AttachProperty("GapToReferenceMs", () => Signed(Get<ReferenceStatus>()?.GapToReferenceMs, 0));
            ctx.AttachProperty("DataPackVersion", () => Get<ReferenceStatus>()?.DataPackText ?? _packText);
            // The action never touches settings directly. It only sets the flag that
            // BeforeEngineUpdate consumes.
            ctx.AddAction("CycleReferencePick", () => _cyclePickRequested = true);
        }

        public override void ConfigureServices(PluginContext ctx, CoachServices services)
        {
            var store=ctx.Store;
            // Uses the profile store from the services when one is provided, and otherwise creates
            // one on the same store.
            var profileStore=services.Profiles ?? new ProfileStore(store);
            _manager=new ReferenceManager(ctx.Settings,_pack,
                new ReferenceStore(store),profileStore,
                new FingerprintIndex(store),ctx.BrakePoints ?? new LegacyBrakePointSource(),ctx.Log,services);
            services.References=_manager;
            // A configured physics-era override wins over the current date.
            string era=(ctx.Settings.PhysicsEraOverride ?? "").Trim();
            // The override is trimmed first, so " X " selects "X", and a blank override falls back
            // to the pack's era for the current UTC date.
            services.PhysicsEra=era.Length>0?era:_pack.Eras.EraAt(DateTime.UtcNow);
            ctx.Slots.Set(_manager);
            // If the services carry no board, _board stays unset until OnEngineCreated supplies
            // the engine's board.
            if(services.Board!=null)_board=services.Board;
        }

        public override void OnEngineCreated(PluginContext ctx, CoachEngine engine) { _board=engine.Board; }

        /// <summary>
        /// Process a reference-pick cycle request before we evaluate this
        /// frame and save the settings off the current thread.
        /// </summary>
        public override void BeforeEngineUpdate(PluginContext ctx, GameData data)
        {
            if (!_cyclePickRequested) return;
            // The flag is cleared before the pick changes, so a request set after this point is
            // handled on the next update and not lost.
            _cyclePickRequested = false;
            ctx.Settings.ReferencePick = Next(ctx.Settings.ReferencePick);
            Action save=delegate{ try{ ctx.SaveSettings(); }catch(Exception ex){ctx.Log.Warn("saving settings failed: "+ex.Message);} };
            var engine=ctx.Engine;
            // When the engine has services, the save is posted to the engine, and otherwise it is
            // queued on the thread pool. Either way a failed save is only logged as a warning.
            if(engine!=null && engine.Services!=null)engine.Post(save);
            else ThreadPool.QueueUserWorkItem(_=>save());
        }

        public override UserControl CreatePanel(PluginContext ctx) { return new ReferencesPanel(this); }

        /// <summary>
        /// The cycle is Auto, OwnBest, Composite, Captured and back to Auto. Any other value also
        /// returns Auto.
        /// </summary>
        internal static ReferencePick Next(ReferencePick pick)
        {
            switch (pick)
            {
                case ReferencePick.Auto: return ReferencePick.OwnBest;
                case ReferencePick.OwnBest: return ReferencePick.Composite;
                case ReferencePick.Composite: return ReferencePick.Captured;
                default: return ReferencePick.Auto;
            }
        }

        static string PickName(ReferencePick pick)
        {
            int i = (int)pick;
            // An integer value outside the cached name range falls back to ToString, which yields
            // the number for an undefined value.
            return i >= 0 && i < PickNames.Length ? PickNames[i] : pick.ToString();
        }

        /// <summary>
        /// Copying _board to a local keeps a concurrent swap from changing it between the null
        /// check and Get.
        /// </summary>
        T Get<T>() where T : class { var b=_board; return b==null?null:b.Get<T>(); }
        /// <summary>
        /// Rounds finite values, so -123.456 becomes -123.46 with 2 digits and -123 with 0. Null,
        /// NaN and infinity become 0.0.
        /// </summary>
        static double Signed(double? value,int digits){ return value.HasValue&&!double.IsNaN(value.Value)&&!double.IsInfinity(value.Value)?Math.Round(value.Value,digits):0.0; }
    }
}

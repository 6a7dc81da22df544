/*
 * BepInEx entry point for a Valheim mod that plants signposts on trails leading to merchant camps.
 * Awake sets the shared logger, binds every setting into static entries that other code in the
 * assembly reads, initialises plan export, then hands a Harmony instance to the shared
 * GameDependencies startup. If startup fails, Awake stops before hooking world saves. Each frame,
 * Update drives plan export, trigger signs and the reconciler, but only while startup is not off.
 * On a server, the save hook rechecks the destroyed-sign and placement stores, and OnDestroy
 * removes the hook and the patches.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace MerchantSignposts
{
    /// <summary>
    /// BepInEx reads the plugin's identity from these three constants, so they must stay
    /// compile-time values.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class MerchantSignpostsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance created in Awake, so its patches are grouped
        /// under this id.
        /// </summary>
        public const string PluginGuid    = "com.valheim.merchantsignposts";
        public const string PluginName    = "MerchantSignposts";
        /// <summary>
        /// A const can only take another constant, so ModBuildVersion.Value must itself be a
        /// compile-time constant.
        /// </summary>
        public const string PluginVersion = ModBuildVersion.Value;

        /// <summary>
        /// Awake assigns this first, so it stays null until the plugin has woken; later calls in
        /// this class log through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Created once when the class loads and shared by every caller. Update consults its IsOff
        /// flag each frame, and OnDestroy unpatches through the GameDependencies type.
        /// </summary>
        internal static readonly GameDependencies Startup = new GameDependencies();

        /// <summary>
        /// These entries are static so that internal code elsewhere in the assembly can read them
        /// without a plugin instance. Each stays null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<string> MerchantTable;
        internal static ConfigEntry<string> PolePrefab;
        internal static ConfigEntry<string> PolePrefabs;
        internal static ConfigEntry<string> SignPrefab;
        internal static ConfigEntry<string> TextColors;
        internal static ConfigEntry<float>  PoleEmbedDepth;
        internal static ConfigEntry<float>  SignInnerEndOffset;
        internal static ConfigEntry<float>  SignDropBelowPoleTop;
        internal static ConfigEntry<string> TextTemplate;
        internal static ConfigEntry<string> RetiredTextTemplate;
        internal static ConfigEntry<bool>   FlipFace;
        internal static ConfigEntry<bool>   LogGeometry;
        internal static ConfigEntry<bool> TriggerEnabled;
        internal static ConfigEntry<string> TriggerPrefix;
        internal static ConfigEntry<bool> RequireAdmin;
        internal static ConfigEntry<float> SweepInterval;
        internal static ConfigEntry<bool> CommitmentEnabled;
        internal static ConfigEntry<float> CommitDistance;
        internal static ConfigEntry<bool> WorldPlacement;
        internal static ConfigEntry<int> Spokes;
        internal static ConfigEntry<float> OuterRadius;
        internal static ConfigEntry<float> InnerRadius;
        internal static ConfigEntry<float> Step;
        internal static ConfigEntry<float> SidewaysJitter;
        internal static ConfigEntry<float> LocationMargin;
        internal static ConfigEntry<float> SearchRadius;
        internal static ConfigEntry<float> MinimumSignDistance;
        internal static ConfigEntry<float> SameMerchantKeepOut;
        internal static ConfigEntry<string> SameMerchantKeepOuts;
        internal static ConfigEntry<float> WaterMargin;
        internal static ConfigEntry<string> WaterMargins;
        internal static ConfigEntry<string> Biomes;
        internal static ConfigEntry<string> Trails;
        internal static ConfigEntry<Restoration> DestroyedSignRestoration;
        internal static ConfigEntry<float> DestroyedSignRestorationDelayHours;

        /// <summary>
        /// Set just before startup runs, so it is non-null even when startup fails. OnDestroy
        /// therefore still unpatches anything applied before the failure.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Assigned before any other step so that everything after it, including the error
            // callback passed to startup, has a logger to write to.
            Log = Logger;
            BuildGround.CheckMirrors();

            // Written as 'locationPrefab=label' pairs. The prefab is the vanilla
            // location name, matched against loaded locations regardless of case;
            // unknown names are warned and ignored. The label is what lands on the
            // sign and may contain spaces.
            MerchantTable = Config.Bind("Merchants", "Table",
                "Vendor_BlackForest=Haldor,Hildir_camp=Hildir,BogWitch_Camp=Bog Witch",
                "Comma-separated 'locationPrefab=label' pairs. The prefab is the vanilla location " +
                "name in ZoneSystem, matched regardless of capitals; unknown names are warned and " +
                "ignored. The label is written on signs. Restart to apply.");

            // Fallback post for any merchant with no entry in PolePrefabs below; the per-merchant
            // pairs take precedence.
            PolePrefab = Config.Bind("Signpost", "PolePrefab", "wood_pole2",
                "Vanilla piece used as the vertical post for merchants without an entry in " +
                "PolePrefabs.");
            PolePrefabs = Config.Bind("Signpost", "PolePrefabs",
                "Vendor_BlackForest=wood_pole_log,BogWitch_Camp=darkwood_pole",
                "Per-merchant post override as 'locationPrefab=piece' pairs, so each merchant's " +
                "signposts are built from a material that suits them. Any vanilla pole with a " +
                "BoxCollider works; the board is hung from its measured top. Signposts standing " +
                "on a different post are rebuilt at the next sweep. Names match regardless of " +
                "capitals. Unknown post prefabs warn once, keep existing signs standing, and " +
                "suspend new signs until corrected; no substitute post is used.");
            SignPrefab = Config.Bind("Signpost", "SignPrefab", "sign",
                "Vanilla piece used as the board. Must carry a Sign component so text renders.");
            PoleEmbedDepth = Config.Bind("Signpost", "PoleEmbedDepth", 0.3f,
                "Metres the bottom of the post sits below ground level.");
            SignInnerEndOffset = Config.Bind("Signpost", "SignInnerEndOffset", 0.2f,
                "Horizontal distance from the post's axis to the board's inner end, along the " +
                "pointing direction. 0.2 puts the inner end on the surface of the 0.4 m post so " +
                "no letters are hidden inside it; 0 overlaps half the post and hides the last letter.");
            SignDropBelowPoleTop = Config.Bind("Signpost", "SignDropBelowPoleTop", 0f,
                "Metres the board's top edge sits below the top of the post.");
            TextTemplate = Config.Bind("Signpost", "TextTemplate", "{merchant}",
                "Sign text. {merchant} is replaced by the label from the merchant table.");
            RetiredTextTemplate = Config.Bind("Signpost", "RetiredTextTemplate",
                "{merchant} has moved on",
                "Text on a seen signpost whose camp was discarded; {merchant} is replaced by the " +
                "merchant label.");
            // The defaults give each of the three default merchants in the Table its own hex
            // colour, keyed by the same location prefab names.
            TextColors = Config.Bind("Signpost", "TextColors",
                "Vendor_BlackForest=#E3B341,Hildir_camp=#E48BD2,BogWitch_Camp=#8CC63F",
                "Per-merchant label colour as 'locationPrefab=colour' pairs. The sign text is wrapped " +
                "in a rich-text <color> tag. Names match regardless of capitals. Colours accept # " +
                "followed by 3, 4, 6 or 8 hex digits, or red, lightblue, blue, grey, black, green, " +
                "white, orange, purple or yellow (case-insensitive). Invalid colours warn once and use " +
                "vanilla colour. Merchants without an entry keep the vanilla text colour. Active planned " +
                "signposts whose text differs are rebuilt at the next sweep; retired signs keep their " +
                "text.");
            FlipFace = Config.Bind("Signpost", "FlipFace", false,
                "Rotate the board 180 degrees about the post so its text faces the other side. The " +
                "board still extends toward the next trail sign, or the merchant at the end.");
            LogGeometry = Config.Bind("Signpost", "LogGeometry", false,
                "Log measured prefab bounds and the computed poses on every placement. Writes world " +
                "positions to the server log.");

            // Off by default. The trigger prefix and admin settings that follow only matter once
            // this is turned on.
            TriggerEnabled = Config.Bind("Trigger", "Enabled", false,
                "Honour trigger signs. For test worlds only: the admin check trusts the author name " +
                "the writing game sets. Writes signpost and merchant camp world positions to the " +
                "server log. Signs the mod built are never triggers.");
            TriggerPrefix = Config.Bind("Trigger", "TriggerPrefix", "!signpost",
                "A player-written sign whose text starts with this, followed by a merchant name, is " +
                "consumed and replaced by a fingerpost pointing at that merchant. The prefix must " +
                "begin with a symbol such as '!'; a blank prefix, or one that begins with a letter " +
                "or digit, turns the sign trigger off with a warning in the server log.");
            RequireAdmin = Config.Bind("Trigger", "RequireAdmin", true,
                "Only honour trigger signs written by players in the server's adminlist.txt. Other " +
                "players see the sign text change to a refusal.");
            // Bound by a helper rather than inline. The commitment distance check below runs on
            // this same interval.
            SweepInterval = SweepSettings.BindSweepInterval(Config);
            CommitmentEnabled = Config.Bind("Commitment", "Enabled", true,
                "Mark planned signposts seen near players and commit an unresolved merchant to the " +
                "first signpost's camp. Existing marks persist when disabled.");
            CommitDistance = Config.Bind("Commitment", "CommitDistance", 30f,
                new ConfigDescription("Horizontal distance in metres at which a player finds a planned signpost. Checked on the Trigger SweepInterval.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            WorldPlacement = Config.Bind("Placement", "WorldPlacement", true,
                "Place and reconcile world signposts. Disable to leave existing signposts untouched.");
            // The upper bound is the same constant quoted in the Trails description, so the single
            // and per-merchant spoke limits agree.
            Spokes = Config.Bind("Placement", "Spokes", 6,
                new ConfigDescription("Trails per merchant candidate.",
                    new AcceptableValueRange<int>(1, SignpostPlan.MaxSpokes)));
            OuterRadius = Config.Bind("Placement", "OuterRadius", 600f,
                "Outer trail radius in metres. Restart to apply placement settings.");
            InnerRadius = Config.Bind("Placement", "InnerRadius", 150f,
                "Inner trail radius in metres; must not exceed OuterRadius.");
            Step = Config.Bind("Placement", "Step", 150f,
                "Positive distance between trail points in metres.");
            SidewaysJitter = Config.Bind("Placement", "SidewaysJitter", 20f,
                "Maximum sideways displacement in metres.");
            LocationMargin = Config.Bind("Placement", "LocationMargin", 16f,
                "Clearance beyond other reserved locations' radii in metres.");
            // Worked example: with the default 50 m on a 10 m grid, the recovery search reaches
            // five grid steps from a failed candidate in each direction.
            SearchRadius = Config.Bind("Placement", "SearchRadius", 50f,
                "Search within this many metres of failed candidates on a deterministic 10 m grid. " +
                "Zero disables recovery; maximum 50 m. Recovered signs stay at least 25 m from this " +
                "camp's other signs. Restart to apply.");
            MinimumSignDistance = Config.Bind("Placement", "MinimumSignDistance", 75f,
                "Minimum horizontal distance between all planned signs, across spokes and camps. A " +
                "deterministic final pass keeps outer approach points first and drops crowded points. " +
                "Zero disables thinning. Restart to apply.");
            SameMerchantKeepOut = Config.Bind("Placement", "SameMerchantKeepOut", 480f,
                "Minimum horizontal distance from trail points to other camps of the same merchant. " +
                "Restart to apply.");
            // Empty by default, so every merchant uses the single SameMerchantKeepOut of 480 m
            // unless a pair names it.
            SameMerchantKeepOuts = Config.Bind("Placement", "SameMerchantKeepOuts", "",
                "Per-merchant keep-out in metres as 'locationPrefab=metres' pairs, overriding " +
                "SameMerchantKeepOut. Restart to apply.");
            WaterMargin = Config.Bind("Placement", "WaterMargin", 2f,
                "Minimum elevation above sea level in metres.");
            // Only the Bog Witch overrides the 2 m WaterMargin by default, dropping it to 0.25 m
            // above sea level.
            WaterMargins = Config.Bind("Placement", "WaterMargins", "BogWitch_Camp=0.25",
                "Per-merchant minimum elevation above sea level as 'locationPrefab=metres' pairs, " +
                "overriding WaterMargin. Swamp terrain lies within about two metres of the water " +
                "line, so the Bog Witch needs a small margin or no trail point survives. Restart to apply.");
            // The spokes bound in this text is SignpostPlan.MaxSpokes, the upper bound of the Spokes
            // range above.
            Trails = Config.Bind("Placement", "Trails", "BogWitch_Camp=spokes:12;step:50",
                "Per-merchant trail density as 'locationPrefab=field:value;field:value' pairs, where " +
                (
                $"the fields are spokes (1-{SignpostPlan.MaxSpokes}), outer, inner and step and override Spokes, " +
                "OuterRadius, InnerRadius and Step for that merchant. Most swamp candidates " +
                "are under water, so the Bog Witch gets five times the candidates to end up with " +
                "a comparable number of signs. Restart to apply."));
            // Hildir is the only default entry. The Haldor and Bog Witch camps fall back to their
            // location's own biome.
            Biomes = Config.Bind("Placement", "Biomes", "Hildir_camp=Meadows|BlackForest|Plains",
                "Per-merchant trail biomes as 'locationPrefab=Biome|Biome' pairs using Heightmap.Biome " +
                "names (Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, " +
                "Ocean). Hildir defaults to Meadows, BlackForest and Plains. Merchants without an " +
                "entry use their location's own biome. Swamps are small, so a Bog Witch trail gains " +
                "many points from 'BogWitch_Camp=Swamp|BlackForest' at the cost of leaving the swamp. " +
                "Restart to apply.");
            // The default of Never means a destroyed active signpost is never rebuilt unless this
            // is changed. The delay entry bound next only applies to AfterDelay.
            DestroyedSignRestoration = Config.Bind("Placement", "DestroyedSignRestoration",
                Restoration.Never,
                "When an active automatic signpost that a player, creature, fire or collapse destroyed " +
                "is rebuilt. Each break drops the signpost's materials, so a rebuild is a fresh payout. " +
                "Never keeps the point empty; NextServerStart rebuilds it at the first sweep after the " +
                "server starts again; AfterDelay rebuilds it once DestroyedSignRestorationDelayHours " +
                "have passed on the world clock. When one half of a pair is broken, the other half is " +
                "removed without drops. Retired and manual signposts are never rebuilt.");
            // Bound by the same helper class as SweepInterval; the description above calls this
            // the delay in world-clock hours.
            DestroyedSignRestorationDelayHours = SweepSettings.BindRestorationDelay(Config);

            // Runs before startup and whatever startup returns. After a failed start, Update
            // returns early, so PlanExport.Update is never reached.
            PlanExport.Initialize();

            _harmony = new Harmony(PluginGuid);
            // Startup reports problems through the callback as errors. A false result leaves the
            // save hook unsubscribed and skips the loaded message.
            if (!Startup.Start(_harmony, message => Log.LogError(message)))
                return;
            // The handler is static, so the subscription does not depend on this plugin instance.
            // It is removed again in OnDestroy.
            ZNet.WorldSaveStarted += RecheckBeforeSave;
            Log.LogInfo($"[{PluginName}] {PluginName} {PluginVersion} loaded");
        }

        /// <summary>
        /// Unity calls this once per frame. The three updates run in a fixed order: plan export,
        /// then trigger signs, then the reconciler.
        /// </summary>
        private void Update()
        {
            // Checked every frame, so once startup is off none of the three per-frame steps run.
            if (Startup.IsOff)
                return;
            PlanExport.Update();
            SignTrigger.Update();
            Reconciler.Update();
        }

        /// <summary>
        /// Runs when a world save begins. The destroyed-sign store is rechecked before the
        /// placement store.
        /// </summary>
        private static void RecheckBeforeSave()
        {
            var server = ZNet.instance;
            // Does nothing when no network instance exists or on clients, so only the server
            // touches the stores before a save.
            if (server == null || !server.IsServer()) return;
            DestroyedStore.RecheckBeforeSave();
            PlacementStore.RecheckBeforeSave();
        }

        private void OnDestroy()
        {
            // Removing a handler that was never added does nothing in C#, so this is harmless
            // after a failed start.
            ZNet.WorldSaveStarted -= RecheckBeforeSave;
            // The null check covers the case where Awake never reached the line that creates the
            // Harmony instance.
            if (_harmony != null) GameDependencies.Unpatch(_harmony);
        }
    }
}

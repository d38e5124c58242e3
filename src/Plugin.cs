/*
 * Adds metal-burning powers to the local player. Each frame, Update finds the current Player and
 * loads that player's allomancer type and five per-metal reserves from the player's custom data.
 * It drains reserves for every metal that is burning, then handles the metal wheel, refills, coin
 * throws, landing rolls and controlled descent, and, while the mode key is held, anchor lines,
 * Coinshots and Push or Pull force. Nested Harmony patch classes reach the live object through the
 * static Instance to change damage, stamina, speed, carry weight, jumps, stealth, item use, death
 * and chest loot, and only for the local player. OnGUI draws the wheel, reserve bars and Tin
 * markers from the same fields Update writes. Reserves are clamped to the configured maximum and
 * saved as invariant-culture strings, at most every half second while they have unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Metalbound
{
    /// <summary>
    /// BepInDependency makes BepInEx load the Jotunn plugin before this one, and RegisterMetalItems
    /// needs Jotunn's PrefabManager and ItemManager. One component instance holds all runtime
    /// state, and the static Harmony patches reach it through Instance.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stored in custom data by name through ToString, so renaming a member makes saved
        /// characters fall back to the derived type. HandleAllomanticDeath picks a misting with
        /// Random.Range over the numeric values 1 to 5, so the five misting members must stay
        /// contiguous between IronMisting and CopperMisting.
        /// </summary>
        private enum AllomancerType : int
        {
            Unawakened = 0,
            IronMisting = 1,
            SteelMisting = 2,
            PewterMisting = 3,
            TinMisting = 4,
            CopperMisting = 5,
            Mistborn = 6
        }

        /// <summary>
        /// The GUID also prefixes every custom-data key and is the Harmony id, so changing it hides
        /// every stored reserve and allomancer type.
        /// </summary>
        public const string PluginGuid = "com.norsavex.valheim.metalbound";
        public const string PluginName = "Metalbound";
        public const string PluginVersion = "0.20.4";

        /// <summary>
        /// A single shared reserve value. It is read only as a fallback when a per-metal key is
        /// missing, and PersistReserve never writes it.
        /// </summary>
        private const string ReserveDataKey = PluginGuid + ".reserve";
        /// <summary>
        /// GetConsumableMetal and IsLerasium identify these items by a StartsWith match against the
        /// drop prefab name, so a name here must not be a prefix of another one.
        /// </summary>
        private const string TincturePrefabName = "MetalboundTincture";
        private const string IronVialPrefabName = "MetalboundIronVial";
        private const string SteelVialPrefabName = "MetalboundSteelVial";
        private const string PewterVialPrefabName = "MetalboundPewterVial";
        private const string TinVialPrefabName = "MetalboundTinVial";
        private const string CopperVialPrefabName = "MetalboundCopperVial";
        private const string LerasiumPrefabName = "MetalboundLerasiumNugget";
        private const string AllomancerTypeDataKey = PluginGuid + ".allomancer_type";
        /// <summary>
        /// Written just before the self-inflicted lethal hit. HandleAllomanticDeath reads it to
        /// tell a Lerasium death from an ordinary one.
        /// </summary>
        private const string LerasiumPendingDataKey = PluginGuid + ".lerasium_pending";
        /// <summary>
        /// Holds "mistborn" or "misting" across death and respawn. TryShowAwakeningMessage picks
        /// its text from it, then deletes it.
        /// </summary>
        private const string LerasiumRespawnMessageDataKey = PluginGuid + ".lerasium_respawn_message";
        private const string IronReserveDataKey = PluginGuid + ".reserve.iron";
        private const string SteelReserveDataKey = PluginGuid + ".reserve.steel";
        private const string PewterReserveDataKey = PluginGuid + ".reserve.pewter";
        private const string TinReserveDataKey = PluginGuid + ".reserve.tin";
        private const string CopperReserveDataKey = PluginGuid + ".reserve.copper";
        /// <summary>
        /// These members are resolved once by reflection because they are not reachable by name at
        /// compile time. Each one is null when the member is missing, Awake logs a warning, and the
        /// feature that needs it checks for null and turns itself off. The code treats
        /// m_maxAirAltitude minus the current height as the distance fallen so far.
        /// </summary>
        private static readonly FieldInfo MaxAirAltitudeField = typeof(Character).GetField("m_maxAirAltitude", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Looks up only the Dodge overload that takes a single Vector3.
        /// ActivateBufferedLandingRoll invokes it with a flattened direction.
        /// </summary>
        private static readonly MethodInfo DodgeMethod = typeof(Player).GetMethod("Dodge", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Vector3) }, null);
        /// <summary>
        /// Read by LandingRollGroundContactPatch to learn whether the character is touching ground
        /// at the moment of the update.
        /// </summary>
        private static readonly FieldInfo GroundContactField = typeof(Character).GetField("m_groundContact", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Every config entry is bound in Awake. The null-forgiving initialiser only silences
        /// nullable warnings, and a few readers that can run early still check for null.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> modeKey = null!;
        private ConfigEntry<KeyboardShortcut> pushKey = null!;
        private ConfigEntry<KeyboardShortcut> pullKey = null!;
        private ConfigEntry<KeyboardShortcut> throwCoinKey = null!;
        private ConfigEntry<KeyboardShortcut> coinshotKey = null!;
        private ConfigEntry<KeyboardShortcut> refillReserveKey = null!;
        private ConfigEntry<KeyboardShortcut> metalWheelKey = null!;
        private ConfigEntry<KeyboardShortcut> tinFocusKey = null!;
        private ConfigEntry<KeyboardShortcut> flareKey = null!;
        private ConfigEntry<float> targetRange = null!;
        private ConfigEntry<float> acceleration = null!;
        private ConfigEntry<float> maximumSpeed = null!;
        private ConfigEntry<float> coinThrowSpeed = null!;
        private ConfigEntry<float> coinshotSpeed = null!;
        private ConfigEntry<float> coinshotDamage = null!;
        private ConfigEntry<float> bronzeNailDamage = null!;
        private ConfigEntry<float> ironNailDamage = null!;
        private ConfigEntry<float> coinshotLifetime = null!;
        private ConfigEntry<float> coinshotCooldown = null!;
        private ConfigEntry<float> maximumReserve = null!;
        private ConfigEntry<float> startingReserve = null!;
        private ConfigEntry<float> metalSightDrain = null!;
        private ConfigEntry<float> lockedTargetDrain = null!;
        private ConfigEntry<float> pushPullDrain = null!;
        private ConfigEntry<float> coinshotReserveCost = null!;
        private ConfigEntry<float> pewterDrain = null!;
        private ConfigEntry<float> tinDrain = null!;
        private ConfigEntry<float> copperDrain = null!;
        private ConfigEntry<float> copperVisibilityMultiplier = null!;
        private ConfigEntry<float> tinVisionRange = null!;
        private ConfigEntry<float> tinVisionIntensity = null!;
        private ConfigEntry<float> tinEnemySenseRange = null!;
        private ConfigEntry<int> tinEnemySenseLimit = null!;
        private ConfigEntry<float> tinEnemyGlowScale = null!;
        private ConfigEntry<float> tinFocusZoom = null!;
        private ConfigEntry<float> tinProjectileSenseRange = null!;
        private ConfigEntry<float> flarePowerMultiplier = null!;
        private ConfigEntry<float> flarePewterMultiplier = null!;
        private ConfigEntry<float> flareTinMultiplier = null!;
        private ConfigEntry<float> flareDrainMultiplier = null!;
        private ConfigEntry<float> pewterRunSpeedBonus = null!;
        private ConfigEntry<float> pewterJumpBonus = null!;
        private ConfigEntry<float> pewterStaminaReduction = null!;
        private ConfigEntry<float> pewterMeleeDamageBonus = null!;
        private ConfigEntry<float> pewterPhysicalResistance = null!;
        private ConfigEntry<float> pewterCarryWeightBonus = null!;
        private ConfigEntry<float> pewterKnockbackResistance = null!;
        private ConfigEntry<float> pewterFallDamageReduction = null!;
        private ConfigEntry<float> pewterPoisonResistance = null!;
        private ConfigEntry<bool> showReserveBar = null!;
        private ConfigEntry<bool> soundsEnabled = null!;
        private ConfigEntry<float> soundVolume = null!;
        private ConfigEntry<bool> windEffectEnabled = null!;
        private ConfigEntry<float> windEffectIntensity = null!;
        private ConfigEntry<float> looseCoinFlightSpeed = null!;
        private ConfigEntry<float> coinBraceDistance = null!;
        private ConfigEntry<float> safeDescentSpeed = null!;
        private ConfigEntry<float> fallProtectionGrace = null!;
        private ConfigEntry<float> landingRollGroundWindow = null!;
        private ConfigEntry<float> landingRollInputBuffer = null!;
        private ConfigEntry<float> landingRollFullReductionHeight = null!;
        private ConfigEntry<float> landingRollBaseReduction = null!;
        private ConfigEntry<float> landingRollStepDistance = null!;
        private ConfigEntry<float> landingRollStepReduction = null!;
        private ConfigEntry<float> landingRollMinimumReduction = null!;
        private ConfigEntry<float> mistingChanceOnDeath = null!;
        private ConfigEntry<float> lerasiumChestChance = null!;
        private ConfigEntry<float> targetingConeDegrees = null!;
        private ConfigEntry<int> maximumVisibleLines = null!;
        private ConfigEntry<float> lineChestOffset = null!;
        private ConfigEntry<string> extraMetalTokens = null!;
        /// <summary>
        /// anchorLine marks the selected anchor. ambientLines is a pool of faint lines that grows
        /// on demand and never shrinks; lines not needed in a frame are disabled.
        /// </summary>
        private LineRenderer? anchorLine;
        private readonly List<LineRenderer> ambientLines = new();
        /// <summary>
        /// One material shared by the selected line and every pooled line. It is created in
        /// EnsureAnchorLine and destroyed in OnDestroy.
        /// </summary>
        private Material? lineMaterial;
        private ParticleSystem? windParticles;
        private Material? windMaterial;
        /// <summary>
        /// currentAnchor is recomputed every frame as the best anchor in the aim cone. lockedAnchor
        /// is captured on the frame Push or Pull is first pressed and is kept while a button stays
        /// held, even if the aim moves.
        /// </summary>
        private Transform? currentAnchor;
        private Transform? lockedAnchor;
        /// <summary>
        /// The previous frame's button states. Comparing against them detects the press edge, which
        /// drives both locking and the one-time error messages.
        /// </summary>
        private bool wasPushHeld;
        private bool wasPullHeld;
        /// <summary>
        /// Time of the last Push or Pull with a clear upward component. It starts at negative
        /// infinity so UpdateControlledDescent stays inactive until the first such assist.
        /// </summary>
        private float lastUpwardAssistTime = float.NegativeInfinity;
        /// <summary>
        /// Shared throttle for empty-reserve messages and sounds across all metals.
        /// </summary>
        private float lastEmptyMessageTime = float.NegativeInfinity;
        /// <summary>
        /// Set only after a shot succeeds, so failed attempts do not start the cooldown.
        /// </summary>
        private float lastCoinshotTime = float.NegativeInfinity;
        /// <summary>
        /// Live reserve amounts. Update clamps them to [0, maximum] each frame, and PersistReserve
        /// copies them into the owner's custom data.
        /// </summary>
        private float ironReserve;
        private float steelReserve;
        private float pewterReserve;
        private float tinReserve;
        private float copperReserve;
        /// <summary>
        /// With reserveDirty, limits saves to one every 0.5 s.
        /// </summary>
        private float lastReserveSaveTime;
        /// <summary>
        /// Landing roll state machine. Requested means Space was pressed while falling and the code
        /// is waiting for ground. Armed means the dodge has happened and a reduction waits for a
        /// fall-damage hit within 0.9 s.
        /// </summary>
        private bool landingRollArmed;
        private float armedLandingRollReduction;
        private float landingRollExpiresAt = float.NegativeInfinity;
        private bool landingRollRequested;
        private float landingRollRequestExpiresAt = float.NegativeInfinity;
        /// <summary>
        /// The Player whose type is cached in allomancerType. A different Player object forces a
        /// reload from its custom data.
        /// </summary>
        private Player? allomancerOwner;
        /// <summary>
        /// awakeningMessageOwner and awakeningMessageReadyTime delay the awakening message by 2.5 s
        /// after it first becomes showable for a player.
        /// </summary>
        private Player? awakeningMessageOwner;
        private AllomancerType allomancerType;
        private float awakeningMessageReadyTime = float.PositiveInfinity;
        /// <summary>
        /// The Player whose reserves are in the fields above. IsPewterActive and IsCopperActive
        /// compare it with the local player, so stale state never buffs a different Player object.
        /// </summary>
        private Player? reserveOwner;
        private bool reserveDirty;
        /// <summary>
        /// The burning flags are not saved. Pewter, Tin and Copper start off, while Iron and Steel
        /// start burning, and a Lerasium death sets Iron and Steel back on.
        /// </summary>
        private bool pewterBurning;
        private bool tinBurning;
        private bool copperBurning;
        private bool steelBurning = true;
        private bool ironBurning = true;
        /// <summary>
        /// Child objects created under the player by EnsureTinEffects while Tin burns, and
        /// destroyed by RemoveTinEffects.
        /// </summary>
        private GameObject? tinVisionObject;
        private GameObject? tinDemisterObject;
        /// <summary>
        /// Rebuilt from scratch by UpdateTinEnemySense in Update and read by
        /// DrawTinAwarenessIndicators in OnGUI.
        /// </summary>
        private readonly List<Character> sensedTinEnemies = new();
        private readonly List<Transform> sensedIncomingProjectiles = new();
        /// <summary>
        /// tinFinderEffect is a private copy of an item's equip status effect, made once and
        /// reused. tinFinderAdded records whether that copy is currently applied to the owner's
        /// status-effect manager.
        /// </summary>
        private StatusEffect? tinFinderEffect;
        private bool tinFinderAdded;
        /// <summary>
        /// The camera being zoomed and its field of view before zooming, restored when Tin focus
        /// ends.
        /// </summary>
        private Camera? tinFocusCamera;
        private float tinFocusBaseFov;
        private bool tinFocusActive;
        /// <summary>
        /// Each missing sound prefab name is logged only once instead of every time it is played.
        /// </summary>
        private readonly HashSet<string> missingSoundPrefabs = new();
        /// <summary>
        /// Ammo choice for Coinshots. Every helper mapping below treats any value other than
        /// BronzeNail and IronNail as Coin.
        /// </summary>
        private enum CoinshotAmmoType : int
        {
            Coin = 0,
            BronzeNail = 1,
            IronNail = 2
        }
        /// <summary>
        /// Chosen on the metal wheel and not saved between sessions.
        /// </summary>
        private CoinshotAmmoType selectedCoinshotAmmo = CoinshotAmmoType.Coin;
        private bool metalWheelWasHeld;
        private Texture2D? metalWheelTexture;
        private Texture2D? tinSenseGlowTexture;
        /// <summary>
        /// Virtual cursor offset from the screen centre, driven by raw mouse axes while the wheel
        /// is held and clamped to 184 px.
        /// </summary>
        private Vector2 metalWheelSelector;
        private Harmony? harmony;



        /// <summary>
        /// Set at the start of Awake and cleared in OnDestroy. Every Harmony patch returns early
        /// while it is null.
        /// </summary>
        internal static Plugin? Instance { get; private set; }

        /// <summary>
        /// Instance is assigned before anything else, so patches applied at the end of this method
        /// can already reach this object. Everything below only binds configuration, subscribes the
        /// item registration and applies the patches; gameplay starts in Update.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            modeKey = Config.Bind("Controls", "Allomancy mode", new KeyboardShortcut(KeyCode.LeftAlt), "Hold this key to reveal and use metal anchors.");
            pushKey = Config.Bind("Controls", "Push", new KeyboardShortcut(KeyCode.Mouse0), "Push away from the selected metal anchor while Allomancy mode is held.");
            pullKey = Config.Bind("Controls", "Pull", new KeyboardShortcut(KeyCode.Mouse1), "Pull toward the selected metal anchor while Allomancy mode is held.");
            throwCoinKey = Config.Bind("Controls", "Throw coin", new KeyboardShortcut(KeyCode.G), "Throw one coin as a temporary metal anchor.");
            coinshotKey = Config.Bind("Controls", "Coinshot", new KeyboardShortcut(KeyCode.R), "While Allomancy mode is held, fire one selected ammunition item as a damaging projectile.");
            refillReserveKey = Config.Bind("Controls", "Refill metal reserve", new KeyboardShortcut(KeyCode.V), "Consume one Allomantic Tincture from inventory to refill all accessible reserves.");
            metalWheelKey = Config.Bind("Controls", "Metal wheel", new KeyboardShortcut(KeyCode.Q), "Hold to open the wheel, then click an unlocked metal to toggle it.");
            tinFocusKey = Config.Bind("Controls", "Tin focus", new KeyboardShortcut(KeyCode.Z), "Hold while burning Tin to focus and zoom your vision.");
            flareKey = Config.Bind("Controls", "Flare metals", new KeyboardShortcut(KeyCode.CapsLock), "Hold to flare every currently burning accessible metal.");
            maximumReserve = Config.Bind("Reserve", "Maximum reserve (base)", 120f, new ConfigDescription("Maximum amount of metal reserve.", new AcceptableValueRange<float>(10f, 1000f)));
            startingReserve = Config.Bind("Reserve", "Starting reserve (new characters)", 120f, new ConfigDescription("Reserve given the first time Metalbound stores data on a character.", new AcceptableValueRange<float>(0f, 1000f)));
            metalSightDrain = Config.Bind("Reserve", "Metal sight drain per second", 0.25f, new ConfigDescription("Reserve burned per second while metal lines are active.", new AcceptableValueRange<float>(0f, 100f)));
            lockedTargetDrain = Config.Bind("Reserve", "Locked target drain per second", 0.1f, new ConfigDescription("Additional reserve burned per second while an anchor is locked.", new AcceptableValueRange<float>(0f, 100f)));
            pushPullDrain = Config.Bind("Reserve", "Push pull drain per second", 4.0f, new ConfigDescription("Reserve burned per second while Push or Pull applies force.", new AcceptableValueRange<float>(0f, 100f)));
            coinshotReserveCost = Config.Bind("Reserve", "Coinshot reserve cost", 6f, new ConfigDescription("Reserve burned by each Coinshot in addition to its ammunition.", new AcceptableValueRange<float>(0f, 1000f)));
            pewterDrain = Config.Bind("Pewter", "Reserve drain per second", 1.5f, new ConfigDescription("Pewter reserve burned continuously while Pewter is active.", new AcceptableValueRange<float>(0f, 100f)));
            tinDrain = Config.Bind("Tin", "Reserve drain per second", 0.25f, new ConfigDescription("Tin reserve burned continuously while enhanced senses are active.", new AcceptableValueRange<float>(0f, 100f)));
            copperDrain = Config.Bind("Copper", "Reserve drain per second", 0.4f, new ConfigDescription("Copper reserve burned continuously while the Coppercloud is active.", new AcceptableValueRange<float>(0f, 100f)));
            copperVisibilityMultiplier = Config.Bind("Copper", "Enemy visibility multiplier", 0.35f, new ConfigDescription("Multiplier applied to enemy detection visibility while burning Copper.", new AcceptableValueRange<float>(0.05f, 1f)));
            tinVisionRange = Config.Bind("Tin", "Vision range", 18f, new ConfigDescription("Range of the local low-light vision effect while burning Tin.", new AcceptableValueRange<float>(2f, 40f)));
            tinVisionIntensity = Config.Bind("Tin", "Vision intensity", 0.8f, new ConfigDescription("Brightness of the local low-light vision effect while burning Tin.", new AcceptableValueRange<float>(0f, 3f)));
            tinEnemySenseRange = Config.Bind("Tin", "Enemy sense range", 30f, new ConfigDescription("Range at which burning Tin reveals nearby hostile creatures.", new AcceptableValueRange<float>(5f, 80f)));
            tinEnemySenseLimit = Config.Bind("Tin", "Enemy sense limit", 12, new ConfigDescription("Maximum nearby hostile creatures shown by Tin senses.", new AcceptableValueRange<int>(1, 40)));
            tinEnemyGlowScale = Config.Bind("Tin", "Enemy glow scale", 1.6f, new ConfigDescription("Size multiplier for Tin's through-wall enemy sensory glows.", new AcceptableValueRange<float>(0.5f, 4f)));
            tinFocusZoom = Config.Bind("Tin", "Focus zoom", 0.55f, new ConfigDescription("Field-of-view multiplier while holding Tin Focus.", new AcceptableValueRange<float>(0.25f, 0.95f)));
            tinProjectileSenseRange = Config.Bind("Tin", "Projectile sense range", 25f, new ConfigDescription("Range at which burning Tin warns about incoming projectiles.", new AcceptableValueRange<float>(5f, 80f)));
            flarePowerMultiplier = Config.Bind("Flaring", "Iron and Steel force multiplier", 1.6f, new ConfigDescription("Push and Pull force multiplier while flaring.", new AcceptableValueRange<float>(1f, 4f)));
            flarePewterMultiplier = Config.Bind("Flaring", "Pewter bonus multiplier", 1.75f, new ConfigDescription("Multiplier applied to Pewter bonuses while flaring.", new AcceptableValueRange<float>(1f, 4f)));
            flareTinMultiplier = Config.Bind("Flaring", "Tin senses multiplier", 1.5f, new ConfigDescription("Multiplier applied to Tin vision and awareness ranges while flaring.", new AcceptableValueRange<float>(1f, 4f)));
            flareDrainMultiplier = Config.Bind("Flaring", "Reserve drain multiplier", 3.5f, new ConfigDescription("Multiplier applied to reserve consumption while flaring.", new AcceptableValueRange<float>(1f, 10f)));
            pewterRunSpeedBonus = Config.Bind("Pewter", "Run speed bonus", 0.3f, new ConfigDescription("Fractional run and jog speed bonus while burning Pewter.", new AcceptableValueRange<float>(0f, 2f)));
            pewterJumpBonus = Config.Bind("Pewter", "Jump height bonus", 0.15f, new ConfigDescription("Fractional jump-force bonus while burning Pewter.", new AcceptableValueRange<float>(0f, 2f)));
            pewterStaminaReduction = Config.Bind("Pewter", "Stamina use reduction", 0.2f, new ConfigDescription("Fractional reduction to stamina costs while burning Pewter.", new AcceptableValueRange<float>(0f, 0.9f)));
            pewterMeleeDamageBonus = Config.Bind("Pewter", "Physical damage bonus", 0.15f, new ConfigDescription("Fractional bonus to physical damage dealt while burning Pewter.", new AcceptableValueRange<float>(0f, 2f)));
            pewterPhysicalResistance = Config.Bind("Pewter", "Physical damage resistance", 0.15f, new ConfigDescription("Fraction of incoming physical damage prevented while burning Pewter.", new AcceptableValueRange<float>(0f, 0.9f)));
            pewterCarryWeightBonus = Config.Bind("Pewter", "Carry weight bonus", 75f, new ConfigDescription("Additional carry weight while burning Pewter.", new AcceptableValueRange<float>(0f, 1000f)));
            pewterKnockbackResistance = Config.Bind("Pewter", "Knockback resistance", 0.3f, new ConfigDescription("Fraction of incoming knockback prevented while burning Pewter.", new AcceptableValueRange<float>(0f, 0.9f)));
            pewterFallDamageReduction = Config.Bind("Pewter", "Fall damage reduction", 0.65f, new ConfigDescription("Fraction of fall damage prevented while burning Pewter.", new AcceptableValueRange<float>(0f, 1f)));
            pewterPoisonResistance = Config.Bind("Pewter", "Poison damage resistance", 0.75f, new ConfigDescription("Fraction of poison damage prevented while burning Pewter.", new AcceptableValueRange<float>(0f, 0.95f)));
            showReserveBar = Config.Bind("Reserve", "Show reserve bar", true, "Show the reserve bar while Metalbound mode is active or the reserve is not full.");
            soundsEnabled = Config.Bind("Audio", "Enable sounds", true, "Play Metalbound feedback using referenced vanilla Valheim sound prefabs.");
            soundVolume = Config.Bind("Audio", "Sound volume", 0.55f, new ConfigDescription("Volume multiplier applied to Metalbound sound cues.", new AcceptableValueRange<float>(0f, 1f)));
            windEffectEnabled = Config.Bind("Visuals", "Enable movement wind", true, "Show wind streaks while Push or Pull moves the player.");
            windEffectIntensity = Config.Bind("Visuals", "Movement wind intensity", 0.1014084f, new ConfigDescription("Density of the Push/Pull wind streaks.", new AcceptableValueRange<float>(0.1f, 3f)));
            targetRange = Config.Bind("Movement", "Target range", 40f, new ConfigDescription("Maximum metal-anchor range in metres.", new AcceptableValueRange<float>(5f, 100f)));
            acceleration = Config.Bind("Movement", "Acceleration", 28f, new ConfigDescription("Push/pull acceleration.", new AcceptableValueRange<float>(1f, 100f)));
            maximumSpeed = Config.Bind("Movement", "Maximum speed", 24f, new ConfigDescription("Velocity cap while using Allomancy.", new AcceptableValueRange<float>(5f, 60f)));
            coinThrowSpeed = Config.Bind("Movement", "Coin throw speed", 18f, new ConfigDescription("Initial speed of a thrown coin.", new AcceptableValueRange<float>(3f, 40f)));
            coinshotSpeed = Config.Bind("Combat", "Coinshot speed", 80f, new ConfigDescription("Initial speed of a fired coin projectile.", new AcceptableValueRange<float>(10f, 200f)));
            coinshotDamage = Config.Bind("Combat", "Coinshot damage", 10f, new ConfigDescription("Piercing damage dealt by a coin projectile.", new AcceptableValueRange<float>(0f, 100f)));
            bronzeNailDamage = Config.Bind("Combat", "Bronze nail damage", 18f, new ConfigDescription("Piercing damage dealt by a Bronze Nail projectile.", new AcceptableValueRange<float>(0f, 200f)));
            ironNailDamage = Config.Bind("Combat", "Iron nail damage", 28f, new ConfigDescription("Piercing damage dealt by an Iron Nail projectile.", new AcceptableValueRange<float>(0f, 200f)));
            coinshotLifetime = Config.Bind("Combat", "Coinshot flight time", 4f, new ConfigDescription("Seconds a coin flies straight before becoming a normal dropped coin.", new AcceptableValueRange<float>(0.5f, 10f)));
            coinshotCooldown = Config.Bind("Combat", "Coinshot cooldown", 0.5f, new ConfigDescription("Minimum seconds between successful Coin or Nail shots.", new AcceptableValueRange<float>(0f, 5f)));
            looseCoinFlightSpeed = Config.Bind("Movement", "Loose coin flight speed", 32f, new ConfigDescription("Straight-line speed applied to an unbraced coin while Pushing or Pulling.", new AcceptableValueRange<float>(5f, 100f)));
            coinBraceDistance = Config.Bind("Movement", "Coin brace distance", 0.35f, new ConfigDescription("Distance behind a coin checked for terrain or a solid brace.", new AcceptableValueRange<float>(0.1f, 1f)));
            safeDescentSpeed = Config.Bind("Movement", "Safe descent speed", 8f, new ConfigDescription("Maximum downward speed at which an upward Allomantic assist cancels accumulated fall height.", new AcceptableValueRange<float>(1f, 20f)));
            fallProtectionGrace = Config.Bind("Movement", "Fall protection grace", 0.4f, new ConfigDescription("Seconds after an upward push or pull in which controlled descent can cancel fall height.", new AcceptableValueRange<float>(0.05f, 1.5f)));
            landingRollGroundWindow = Config.Bind("Movement", "Landing roll ground window", 1.1f, new ConfigDescription("Maximum ground distance at which Space can arm a landing roll.", new AcceptableValueRange<float>(0.5f, 4f)));
            landingRollInputBuffer = Config.Bind("Movement", "Landing roll input buffer", 0.6f, new ConfigDescription("Seconds a valid airborne Space press waits for the imminent landing.", new AcceptableValueRange<float>(0.1f, 1.5f)));
            landingRollFullReductionHeight = Config.Bind("Movement", "Landing roll full tier height", 10f, new ConfigDescription("Fall distance receiving the strongest landing-roll reduction.", new AcceptableValueRange<float>(1f, 30f)));
            landingRollBaseReduction = Config.Bind("Movement", "Landing roll base reduction", 0.5f, new ConfigDescription("Fall-damage reduction at or below the full-tier height.", new AcceptableValueRange<float>(0f, 1f)));
            landingRollStepDistance = Config.Bind("Movement", "Landing roll tier distance", 6f, new ConfigDescription("Additional fall distance required to lower reduction by one tier.", new AcceptableValueRange<float>(1f, 20f)));
            landingRollStepReduction = Config.Bind("Movement", "Landing roll reduction per tier", 0.1f, new ConfigDescription("Reduction lost for each distance tier above the full tier.", new AcceptableValueRange<float>(0f, 0.5f)));
            landingRollMinimumReduction = Config.Bind("Movement", "Landing roll minimum reduction", 0.3f, new ConfigDescription("Minimum fall-damage reduction from any successful landing roll.", new AcceptableValueRange<float>(0f, 1f)));
            mistingChanceOnDeath = Config.Bind("Progression", "Misting chance on death", 0.08f, new ConfigDescription("Chance that an Unawakened character becomes a random Misting on death.", new AcceptableValueRange<float>(0f, 1f)));
            lerasiumChestChance = Config.Bind("Progression", "Lerasium chest chance", 0.03f, new ConfigDescription("Chance that a newly generated world chest contains one Lerasium Bead.", new AcceptableValueRange<float>(0f, 1f)));
            targetingConeDegrees = Config.Bind("Targeting", "Aim cone", 18f, new ConfigDescription("Maximum angle away from the centre of the camera.", new AcceptableValueRange<float>(2f, 60f)));
            maximumVisibleLines = Config.Bind("Targeting", "Maximum visible lines", 64, new ConfigDescription("Maximum faint metal-source lines rendered at once.", new AcceptableValueRange<int>(1, 256)));
            lineChestOffset = Config.Bind("Targeting", "Line chest offset", 0.45f, new ConfigDescription("Vertical offset from the character center used as the blue-line origin.", new AcceptableValueRange<float>(-0.5f, 1.5f)));
            extraMetalTokens = Config.Bind("Targeting", "Additional metal names", string.Empty, "Comma-separated material or prefab-name fragments treated as metal.");
            // Registration waits for this event because the items are cloned from a base prefab
            // and their recipes name base items. The handler removes itself once it has run.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMetalItems;
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
            // Applies every [HarmonyPatch] class in this assembly under the plugin GUID, and
            // OnDestroy later undoes them with UnpatchSelf.
            harmony = Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, PluginGuid);
            // These checks only log a warning. UpdateControlledDescent and UpdateLandingRoll check
            // the same fields for null and skip their work.
            if (MaxAirAltitudeField == null)
            {
                Logger.LogWarning("Fall-height field was not found; controlled-descent protection is unavailable.");
            }

            if (DodgeMethod == null)
            {
                Logger.LogWarning("Native dodge method was not found; Allomantic landing rolls are unavailable.");
            }
        }

        /// <summary>
        /// Registers five vials and a tincture, each cooked at a level 1 cauldron, plus the
        /// Lerasium Bead. Each vial recipe makes five vials. The tincture recipe takes one of each
        /// of the five vial prefabs registered just above, matching its role of refilling every
        /// reserve.
        /// </summary>
        private void RegisterMetalItems()
        {
            ItemConfig ironVialConfig = new ItemConfig
            {
                Name = "Iron Vial",
                Description = "A prepared metal vial that completely replenishes Iron reserve.",
                CraftingStation = "piece_cauldron",
                MinStationLevel = 1,
                Amount = 5
            };
            ironVialConfig.AddRequirement("Iron", 2);
            ironVialConfig.AddRequirement("Honey", 2);
            RegisterMetalConsumable(IronVialPrefabName, ironVialConfig);

            ItemConfig steelVialConfig = new ItemConfig
            {
                Name = "Steel Vial",
                Description = "A prepared alloy vial that completely replenishes Steel reserve.",
                CraftingStation = "piece_cauldron",
                MinStationLevel = 1,
                Amount = 5
            };
            steelVialConfig.AddRequirement("Iron", 2);
            steelVialConfig.AddRequirement("Coal", 2);
            steelVialConfig.AddRequirement("Honey", 2);
            RegisterMetalConsumable(SteelVialPrefabName, steelVialConfig);

            ItemConfig pewterVialConfig = new ItemConfig
            {
                Name = "Pewter Vial",
                Description = "A tin-silver alloy vial that completely replenishes Pewter reserve.",
                CraftingStation = "piece_cauldron",
                MinStationLevel = 1,
                Amount = 5
            };
            pewterVialConfig.AddRequirement("Tin", 4);
            pewterVialConfig.AddRequirement("Silver", 1);
            pewterVialConfig.AddRequirement("Coal", 1);
            pewterVialConfig.AddRequirement("Honey", 2);
            RegisterMetalConsumable(PewterVialPrefabName, pewterVialConfig);

            ItemConfig tinVialConfig = new ItemConfig
            {
                Name = "Tin Vial",
                Description = "A prepared metal vial that completely replenishes Tin reserve.",
                CraftingStation = "piece_cauldron",
                MinStationLevel = 1,
                Amount = 5
            };
            tinVialConfig.AddRequirement("Tin", 2);
            tinVialConfig.AddRequirement("Honey", 2);
            RegisterMetalConsumable(TinVialPrefabName, tinVialConfig);

            ItemConfig copperVialConfig = new ItemConfig
            {
                Name = "Copper Vial",
                Description = "A prepared metal vial that completely replenishes Copper reserve.",
                CraftingStation = "piece_cauldron",
                MinStationLevel = 1,
                Amount = 5
            };
            copperVialConfig.AddRequirement("Copper", 2);
            copperVialConfig.AddRequirement("Honey", 2);
            RegisterMetalConsumable(CopperVialPrefabName, copperVialConfig);

            ItemConfig tinctureConfig = new ItemConfig
            {
                Name = "Allomantic Tincture",
                Description = "A combined tincture that completely replenishes every metal reserve.",
                CraftingStation = "piece_cauldron",
                MinStationLevel = 1,
                Amount = 1
            };
            tinctureConfig.AddRequirement(IronVialPrefabName, 1);
            tinctureConfig.AddRequirement(SteelVialPrefabName, 1);
            tinctureConfig.AddRequirement(PewterVialPrefabName, 1);
            tinctureConfig.AddRequirement(TinVialPrefabName, 1);
            tinctureConfig.AddRequirement(CopperVialPrefabName, 1);
            RegisterMetalConsumable(TincturePrefabName, tinctureConfig);

            // The bead gets no ItemConfig and so no recipe; in the code shown it appears only
            // through LerasiumChestLootPatch. Its stack size is set after PrepareMetalConsumable
            // so that 10 replaces the 20 set there.
            CustomItem lerasiumItem = new CustomItem(LerasiumPrefabName, "MeadTasty");
            PrepareMetalConsumable(lerasiumItem);
            lerasiumItem.ItemDrop.m_itemData.m_shared.m_name = "Lerasium Bead";
            lerasiumItem.ItemDrop.m_itemData.m_shared.m_description = "Something stirs within, yet you are cautious. This bead is life altering.";
            lerasiumItem.ItemDrop.m_itemData.m_shared.m_maxStackSize = 10;
            ItemManager.Instance.AddItem(lerasiumItem);

            // Unsubscribing here means a second raise of the event cannot register duplicate
            // items.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMetalItems;
            Logger.LogInfo("Registered metal vials, the combined Allomantic Tincture, and Lerasium Bead.");
        }

        /// <summary>
        /// The items are clones of a mead, so the mead's status effect and food values are cleared
        /// here. Drinking them then does nothing by itself, and their effects come only from
        /// ConsumeMetalItemPatch and the refill paths. All of them get stack 20 and weight 0.3.
        /// </summary>
        private static void PrepareMetalConsumable(CustomItem item)
        {
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_consumeStatusEffect = null;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_foodRegen = 0f;
            shared.m_maxStackSize = 20;
            shared.m_weight = 0.3f;
        }

        /// <summary>
        /// Wraps clone, strip and register for items that carry a recipe.
        /// </summary>
        private static void RegisterMetalConsumable(string prefabName, ItemConfig config)
        {
            CustomItem item = new CustomItem(prefabName, "MeadTasty", config);
            PrepareMetalConsumable(item);
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Per-frame driver. While there is no local player, or while chat or the console has
        /// focus, it only closes the wheel and hides lines. Otherwise the order is: load state, run
        /// the continuous burns, handle the wheel, run the inputs that need no mode key, then run
        /// anchor work, which needs the mode key held and sight reserve paid.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || (Chat.instance != null && Chat.instance.HasFocus()) || (Console.instance != null && Console.IsVisible()))
            {
                CloseMetalWheelIfNeeded();
                HideAnchorLine();
                return;
            }

            // The type must load before the reserves. EnsureReserveLoaded writes the per-metal
            // keys for a new character, and if those keys existed first,
            // EnsureAllomancerTypeLoaded would read them as reserve data and make the new
            // character Mistborn.
            EnsureAllomancerTypeLoaded(player);
            TryShowAwakeningMessage(player);
            EnsureReserveLoaded(player);
            // Clamping every frame also pulls reserves down at once if the maximum is lowered in
            // the config while playing.
            ironReserve = Mathf.Clamp(ironReserve, 0f, maximumReserve.Value);
            steelReserve = Mathf.Clamp(steelReserve, 0f, maximumReserve.Value);
            pewterReserve = Mathf.Clamp(pewterReserve, 0f, maximumReserve.Value);
            tinReserve = Mathf.Clamp(tinReserve, 0f, maximumReserve.Value);
            copperReserve = Mathf.Clamp(copperReserve, 0f, maximumReserve.Value);
            bool metalWheelOpen = UpdateMetalWheel(player);
            // The burns run before the wheel check, so Pewter, Tin and Copper keep draining while
            // the wheel is open.
            UpdatePewterBurn(player);
            UpdateTinBurn(player);
            UpdateCopperBurn();
            // While the wheel is open the anchor state is cleared and the rest of the frame is
            // skipped. That includes the refill key and the periodic save, which resumes after the
            // wheel closes.
            if (metalWheelOpen)
            {
                currentAnchor = null;
                lockedAnchor = null;
                wasPushHeld = false;
                wasPullHeld = false;
                HideAnchorLine();
                return;
            }

            // Refill, coin throw, landing roll and descent protection work without the mode key
            // held.
            if (IsShortcutDown(refillReserveKey.Value))
            {
                RefillReserve(player);
            }
            PersistReserveIfNeeded();

            if (IsShortcutDown(throwCoinKey.Value))
            {
                ThrowCoin(player);
            }

            UpdateLandingRoll(player);
            UpdateControlledDescent(player);

            // Releasing the mode key drops both anchors and the press history, so the next press
            // locks afresh.
            if (!IsShortcutHeld(modeKey.Value))
            {
                currentAnchor = null;
                lockedAnchor = null;
                wasPushHeld = false;
                wasPullHeld = false;
                HideAnchorLine();
                return;
            }

            // Metal sight costs reserve every frame, split between Iron and Steel by
            // TryConsumeSightReserve. At the default 0.25 per second and 60 fps that is about
            // 0.0042 per frame, or 0.0146 while flaring at 3.5 times. If it cannot be paid, no
            // lines are drawn and no force is applied.
            if (!TryConsumeSightReserve(metalSightDrain.Value * Time.deltaTime * GetFlareDrainMultiplier()))
            {
                currentAnchor = null;
                lockedAnchor = null;
                wasPushHeld = false;
                wasPullHeld = false;
                HideAnchorLine();
                ShowCenterMessage("Burn Iron or Steel with available reserve to see metal lines.");
                return;
            }

            // Coinshot needs Steel access and Steel burning. FireCoinshot itself then checks
            // cooldown, ammo and reserve.
            if (IsShortcutDown(coinshotKey.Value))
            {
                if (!HasMetalAccess(MetalType.Steel))
                {
                    ShowCenterMessage("Steel is not one of your Allomantic metals.");
                }
                else if (steelBurning)
                {
                    FireCoinshot(player);
                }
                else
                {
                    ShowCenterMessage("Burn Steel to fire a Coinshot.");
                }
            }

            // visibleAnchors comes back sorted nearest first and feeds the faint lines.
            // currentAnchor is the best scored anchor inside the aim cone, or null.
            currentAnchor = FindBestAnchor(player, out List<Transform> visibleAnchors);

            bool pushHeld = IsShortcutHeld(pushKey.Value);
            bool pullHeld = IsShortcutHeld(pullKey.Value);

            // Messages are shown only on the press edge, so holding a button does not repeat them
            // every frame.
            if (pushHeld && !wasPushHeld && !HasMetalAccess(MetalType.Steel))
            {
                ShowCenterMessage("Steel is not one of your Allomantic metals.");
            }
            else if (pushHeld && !wasPushHeld && !steelBurning)
            {
                ShowCenterMessage("Burn Steel to Push.");
            }
            if (pullHeld && !wasPullHeld && !HasMetalAccess(MetalType.Iron))
            {
                ShowCenterMessage("Iron is not one of your Allomantic metals.");
            }
            else if (pullHeld && !wasPullHeld && !ironBurning)
            {
                ShowCenterMessage("Burn Iron to Pull.");
            }

            // The anchor locks on the press edge whether or not the matching metal can be used;
            // the checks further down decide whether force applies. If Push and Pull are first
            // pressed on the same frame, the Push branch takes the lock.
            if (pushHeld && !wasPushHeld)
            {
                lockedAnchor = currentAnchor;
                if (lockedAnchor != null)
                {
                    PlaySound("sfx_metal_blocked", lockedAnchor.position);
                }
            }
            else if (pullHeld && !wasPullHeld)
            {
                lockedAnchor = currentAnchor;
                if (lockedAnchor != null)
                {
                    PlaySound("sfx_metal_blocked", lockedAnchor.position);
                }
            }
            if (!pushHeld && !pullHeld)
            {
                lockedAnchor = null;
            }
            // A locked anchor is dropped once it is closer than 0.5 m or beyond the target range.
            if (lockedAnchor != null && !IsAnchorInRange(player, lockedAnchor))
            {
                lockedAnchor = null;
            }

            // Holding a lock costs an extra drain on top of sight. The result is ignored here,
            // because the force step below reports an empty reserve.
            if (lockedAnchor != null)
            {
                if (pushHeld && steelBurning && HasMetalAccess(MetalType.Steel))
                {
                    TryConsumeReserve(MetalType.Steel, lockedTargetDrain.Value * Time.deltaTime * GetFlareDrainMultiplier());
                }
                else if (pullHeld && ironBurning && HasMetalAccess(MetalType.Iron))
                {
                    TryConsumeReserve(MetalType.Iron, lockedTargetDrain.Value * Time.deltaTime * GetFlareDrainMultiplier());
                }
            }

            // The locked anchor is highlighted in preference to the current best, so the line
            // stays on the target being pushed or pulled.
            Transform displayedAnchor = lockedAnchor != null ? lockedAnchor : currentAnchor;
            DrawAnchorLines(player, visibleAnchors, displayedAnchor);

            // Push wins when both buttons are held. Force is applied only on frames whose drain is
            // paid, and each failure notifies through the shared 1.5 s throttle.
            if (lockedAnchor != null)
            {
                if (pushHeld && steelBurning && HasMetalAccess(MetalType.Steel))
                {
                    if (TryConsumeReserve(MetalType.Steel, pushPullDrain.Value * Time.deltaTime * GetFlareDrainMultiplier()))
                    {
                        ApplyForce(player, lockedAnchor, true);
                    }
                    else
                    {
                        NotifyReserveEmpty(MetalType.Steel);
                    }
                }
                else if (pullHeld && ironBurning && HasMetalAccess(MetalType.Iron))
                {
                    if (TryConsumeReserve(MetalType.Iron, pushPullDrain.Value * Time.deltaTime * GetFlareDrainMultiplier()))
                    {
                        ApplyForce(player, lockedAnchor, false);
                    }
                    else
                    {
                        NotifyReserveEmpty(MetalType.Iron);
                    }
                }
            }

            // Stored last so the next frame can detect new presses.
            wasPushHeld = pushHeld;
            wasPullHeld = pullHeld;
        }

        /// <summary>
        /// Checks for null because LateUpdate and OnGUI may read it before Awake has bound the
        /// entry.
        /// </summary>
        private bool IsMetalWheelOpen()
        {
            return metalWheelKey != null && IsShortcutHeld(metalWheelKey.Value);
        }

        /// <summary>
        /// LateUpdate runs after every Update, so this re-locks and hides the cursor over any
        /// change made earlier in the frame. The wheel reads raw mouse axes and does not need the
        /// system cursor.
        /// </summary>
        private void LateUpdate()
        {
            if (IsMetalWheelOpen())
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            UpdateTinFocus();
        }

        /// <summary>
        /// Zoom needs Tin burning, Tin access, some Tin reserve, the focus key held, a camera, and
        /// no chat or console focus. The first focused frame, or a change of camera, records the
        /// base field of view. The view then eases toward base × zoom ÷ Tin multiplier, clamped to
        /// [15, base]. Example: base 65 and zoom 0.55 give 35.75; flaring at 1.5 gives about 23.8.
        /// </summary>
        private void UpdateTinFocus()
        {
            Camera? camera = Camera.main;
            bool focused = tinBurning && HasMetalAccess(MetalType.Tin) && tinReserve > 0.0001f && tinFocusKey != null && IsShortcutHeld(tinFocusKey.Value) && camera != null && (Chat.instance == null || !Chat.instance.HasFocus()) && (Console.instance == null || !Console.IsVisible());
            if (focused)
            {
                if (!tinFocusActive || tinFocusCamera != camera)
                {
                    tinFocusCamera = camera;
                    tinFocusBaseFov = camera.fieldOfView;
                    tinFocusActive = true;
                }
                float requestedScale = tinFocusZoom.Value / GetTinSenseMultiplier();
                float requestedFov = Mathf.Clamp(tinFocusBaseFov * requestedScale, 15f, tinFocusBaseFov);
                // The easing uses unscaled time, so the zoom moves even if the game's time scale
                // changes. The step depends on frame time, not a fixed rate.
                camera.fieldOfView = Mathf.Lerp(camera.fieldOfView, requestedFov, 10f * Time.unscaledDeltaTime);
            }
            else if (tinFocusActive)
            {
                // When focus ends, the stored base is restored at once instead of eased back.
                if (tinFocusCamera != null)
                {
                    tinFocusCamera.fieldOfView = tinFocusBaseFov;
                }

                tinFocusCamera = null;
                tinFocusActive = false;
            }
        }

        /// <summary>
        /// Losing Pewter access forces it off. While burning, failing to pay a frame's drain turns
        /// it off and notifies. Because payment needs the whole amount, a leftover smaller than one
        /// frame's drain also ends the burn.
        /// </summary>
        private void UpdatePewterBurn(Player player)
        {
            if (!HasMetalAccess(MetalType.Pewter))
            {
                pewterBurning = false;
                return;
            }
            if (!pewterBurning)
            {
                return;
            }

            if (!TryConsumeReserve(MetalType.Pewter, pewterDrain.Value * Time.deltaTime * GetFlareDrainMultiplier()))
            {
                pewterBurning = false;
                NotifyReserveEmpty(MetalType.Pewter);
            }
        }

        /// <summary>
        /// This method does not return after the access check, so the no-access path still reaches
        /// RemoveTinEffects and ClearTinSenses. Their null and flag guards make repeated calls cost
        /// almost nothing while Tin is off.
        /// </summary>
        private void UpdateTinBurn(Player player)
        {
            if (!HasMetalAccess(MetalType.Tin))
            {
                tinBurning = false;
            }
            if (tinBurning && !TryConsumeReserve(MetalType.Tin, tinDrain.Value * Time.deltaTime * GetFlareDrainMultiplier()))
            {
                tinBurning = false;
                NotifyReserveEmpty(MetalType.Tin);
            }
            if (tinBurning)
            {
                EnsureTinEffects(player);
                UpdateTinEnemySense(player);
            }
            else
            {
                RemoveTinEffects(player);
                ClearTinSenses();
            }
        }

        /// <summary>
        /// Only drains and turns the burn off. The stealth effect itself comes from
        /// CoppercloudStealthPatch through IsCopperActive.
        /// </summary>
        private void UpdateCopperBurn()
        {
            if (!HasMetalAccess(MetalType.Copper))
            {
                copperBurning = false;
            }
            if (copperBurning && !TryConsumeReserve(MetalType.Copper, copperDrain.Value * Time.deltaTime * GetFlareDrainMultiplier()))
            {
                copperBurning = false;
                NotifyReserveEmpty(MetalType.Copper);
            }
        }

        /// <summary>
        /// A single overlap sphere as large as the bigger of the two ranges serves both searches,
        /// and each hit is then tested against its own range. The hash sets stop a character or
        /// projectile with many colliders from being counted twice; the character is added to its
        /// set before the hostility test, so each one is tested once.
        /// </summary>
        private void UpdateTinEnemySense(Player player)
        {
            sensedTinEnemies.Clear();
            sensedIncomingProjectiles.Clear();
            float tinMultiplier = GetTinSenseMultiplier();
            float effectiveEnemyRange = tinEnemySenseRange.Value * tinMultiplier;
            float effectiveProjectileRange = tinProjectileSenseRange.Value * tinMultiplier;
            float queryRange = Mathf.Max(effectiveEnemyRange, effectiveProjectileRange);
            // The mask ~0 covers every layer, and trigger colliders are ignored.
            Collider[] colliders = Physics.OverlapSphere(player.GetCenterPoint(), queryRange, ~0, QueryTriggerInteraction.Ignore);
            HashSet<Character> enemiesSeen = new HashSet<Character>();
            HashSet<Projectile> projectilesSeen = new HashSet<Projectile>();
            List<Character> nearbyEnemies = new List<Character>();
            foreach (Collider collider in colliders)
            {
                Character? character = collider != null ? collider.GetComponentInParent<Character>() : null;
                if (character != null && character != player && !character.IsDead() && Vector3.Distance(player.GetCenterPoint(), character.GetCenterPoint()) <= effectiveEnemyRange && enemiesSeen.Add(character) && BaseAI.IsEnemy(player, character))
                {
                    nearbyEnemies.Add(character);
                }
                Projectile? projectile = collider != null ? collider.GetComponentInParent<Projectile>() : null;
                if (projectile == null || !projectilesSeen.Add(projectile))
                {
                    continue;
                }
                Rigidbody? body = projectile.GetComponent<Rigidbody>();
                if (body == null)
                {
                    body = projectile.GetComponentInChildren<Rigidbody>();
                }
                // Compares squared speed with 3 × 3, so only projectiles faster than 3 m/s count.
                if (body == null || body.linearVelocity.sqrMagnitude < 3f * 3f)
                {
                    continue;
                }
                Vector3 toPlayer = player.GetCenterPoint() - projectile.transform.position;
                // A dot product of at least 0.72 between velocity and the direction to the player
                // means heading within about 44° of the player.
                if (toPlayer.magnitude <= effectiveProjectileRange && Vector3.Dot(body.linearVelocity.normalized, toPlayer.normalized) >= 0.72f)
                {
                    sensedIncomingProjectiles.Add(projectile.transform);
                }
            }

            // Sorting by squared distance from the chest point keeps the nearest enemies when the
            // list is cut to the limit. Example: 20 hostiles with a limit of 12 keep the 12
            // closest.
            Vector3 playerCenter = player.GetCenterPoint() + Vector3.up * lineChestOffset.Value;
            nearbyEnemies.Sort((left, right) => (left.transform.position - playerCenter).sqrMagnitude.CompareTo((right.transform.position - playerCenter).sqrMagnitude));
            int enemyLimit = Mathf.Min(nearbyEnemies.Count, tinEnemySenseLimit.Value);
            for (int index = 0; index < enemyLimit; index++)
            {
                sensedTinEnemies.Add(nearbyEnemies[index]);
            }
        }

        private void ClearTinSenses()
        {
            sensedTinEnemies.Clear();
            sensedIncomingProjectiles.Clear();
        }

        /// <summary>
        /// A point light 1.6 m above the player gives low-light vision. Its range and intensity are
        /// refreshed every frame, so flaring changes them immediately.
        /// </summary>
        private void EnsureTinEffects(Player player)
        {
            if (tinVisionObject == null)
            {
                tinVisionObject = new GameObject("MetalboundTinVision");
                tinVisionObject.transform.SetParent(player.transform, false);
                tinVisionObject.transform.localPosition = Vector3.up * 1.6f;
                Light visionLight = tinVisionObject.AddComponent<Light>();
                visionLight.type = LightType.Point;
                visionLight.color = new Color(0.68f, 0.82f, 1.0f);
                visionLight.range = tinVisionRange.Value * GetTinSenseMultiplier();
                visionLight.intensity = tinVisionIntensity.Value * GetTinSenseMultiplier();
                visionLight.shadows = LightShadows.None;
            }
            else
            {
                Light? visionLight = tinVisionObject.GetComponent<Light>();
                if (visionLight != null)
                {
                    visionLight.range = tinVisionRange.Value * GetTinSenseMultiplier();
                    visionLight.intensity = tinVisionIntensity.Value * GetTinSenseMultiplier();
                }
            }

            // Retried every frame until the scene and the Demister prefab exist. JsonUtility
            // copies the prefab component's serialised fields onto a fresh Demister under the
            // player.
            if (tinDemisterObject == null && ZNetScene.instance != null)
            {
                GameObject? demisterPrefab = ZNetScene.instance.GetPrefab("Demister");
                Demister? prefabDemister = demisterPrefab != null ? demisterPrefab.GetComponentInChildren<Demister>(true) : null;
                if (prefabDemister != null)
                {
                    tinDemisterObject = new GameObject("MetalboundTinDemister");
                    tinDemisterObject.transform.SetParent(player.transform, false);
                    tinDemisterObject.transform.localPosition = Vector3.up * 1.2f;
                    Demister localDemister = tinDemisterObject.AddComponent<Demister>();
                    JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(prefabDemister), localDemister);
                }
            }

            // The item's equip status effect is instantiated as a copy, so renaming it leaves the
            // original untouched. RemoveTinEffects uses the new object name to hash the removal.
            if (tinFinderEffect == null && ObjectDB.instance != null)
            {
                GameObject? wishbonePrefab = ObjectDB.instance.GetItemPrefab("Wishbone");
                ItemDrop? wishbone = wishbonePrefab != null ? wishbonePrefab.GetComponent<ItemDrop>() : null;
                StatusEffect? prefabEffect = wishbone != null ? wishbone.m_itemData.m_shared.m_equipStatusEffect : null;
                if (prefabEffect != null)
                {
                    tinFinderEffect = UnityEngine.Object.Instantiate(prefabEffect);
                    tinFinderEffect.name = "SE_MetalboundTinFinder";
                    tinFinderEffect.m_name = "Tin Senses";
                }
            }

            // Stays false if no matching AddStatusEffect overload was found, so a later frame
            // tries again.
            if (!tinFinderAdded && tinFinderEffect != null)
            {
                tinFinderAdded = InvokeAddStatusEffect(player.GetSEMan(), tinFinderEffect);
            }
        }

        /// <summary>
        /// Destroys both children and removes the status effect by the hash of its object name. The
        /// player null check matters because OnDestroy passes the local player, which may be null.
        /// </summary>
        private void RemoveTinEffects(Player player)
        {
            if (tinVisionObject != null)
            {
                UnityEngine.Object.Destroy(tinVisionObject);
                tinVisionObject = null;
            }

            if (tinDemisterObject != null)
            {
                UnityEngine.Object.Destroy(tinDemisterObject);
                tinDemisterObject = null;
            }

            if (tinFinderAdded && tinFinderEffect != null && player != null)
            {
                InvokeRemoveStatusEffect(player.GetSEMan(), GetStableHashCode(tinFinderEffect.name));
                tinFinderAdded = false;
            }
        }

        /// <summary>
        /// Searches by reflection for a public AddStatusEffect overload whose first parameter is a
        /// StatusEffect, fills the other parameters with defaults, and calls it. This works
        /// whatever extra optional parameters the overload has. The first match in GetMethods order
        /// is used, and true means a call was made, not that the effect was accepted.
        /// </summary>
        private static bool InvokeAddStatusEffect(SEMan manager, StatusEffect effect)
        {
            if (manager == null || effect == null)
            {
                return false;
            }

            foreach (MethodInfo method in typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name != nameof(SEMan.AddStatusEffect) || parameters.Length == 0 || parameters[0].ParameterType != typeof(StatusEffect))
                {
                    continue;
                }
                object?[] arguments = BuildDefaultArguments(parameters);
                arguments[0] = effect;
                method.Invoke(manager, arguments);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same search for a RemoveStatusEffect overload whose first parameter is an int name hash.
        /// It returns silently if none is found.
        /// </summary>
        private static void InvokeRemoveStatusEffect(SEMan manager, int nameHash)
        {
            if (manager == null)
            {
                return;
            }

            foreach (MethodInfo method in typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name != nameof(SEMan.RemoveStatusEffect) || parameters.Length == 0 || parameters[0].ParameterType != typeof(int))
                {
                    continue;
                }
                object?[] arguments = BuildDefaultArguments(parameters);
                arguments[0] = nameHash;
                method.Invoke(manager, arguments);
                return;
            }
        }

        /// <summary>
        /// Each slot gets the parameter's declared default, or else default(T) for value types and
        /// null for reference types. Example: parameters (StatusEffect, bool, int = 3) give [null,
        /// false, 3]; the callers then overwrite slot 0.
        /// </summary>
        private static object?[] BuildDefaultArguments(ParameterInfo[] parameters)
        {
            object?[] arguments = new object?[parameters.Length];
            for (int index = 0; index < parameters.Length; index++)
            {
                if (parameters[index].HasDefaultValue)
                {
                    arguments[index] = parameters[index].DefaultValue;
                }
                else
                {
                    Type type = parameters[index].ParameterType;
                    arguments[index] = type.IsValueType ? Activator.CreateInstance(type) : null;
                }
            }

            return arguments;
        }

        /// <summary>
        /// Deterministic string hash with two djb2-style accumulators, one over even-index
        /// characters and one over odd-index characters, stopping at the end or at a NUL. The
        /// result is passed as the name hash for removal, so the effect is found only if this
        /// matches the key the manager uses. unchecked lets the shifts and the final multiply wrap.
        /// </summary>
        private static int GetStableHashCode(string value)
        {
            unchecked
            {
                int hash1 = 5381;
                int hash2 = hash1;
                for (int index = 0; index < value.Length && value[index] != 0; index += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ value[index];
                    // Odd-length strings end right after the even accumulator is updated. Example:
                    // "A" gives hash1 = 177573 ^ 65 = 177636, and hash2 stays 5381.
                    if (index == value.Length - 1 || value[index + 1] == 0)
                    {
                        break;
                    }
                    hash2 = ((hash2 << 5) + hash2) ^ value[index + 1];
                }

                return hash1 + (hash2 * 1566083941);
            }
        }

        /// <summary>
        /// While held, mouse motion moves a virtual selector: raw axes × 12 px, with Y inverted
        /// because GUI y grows downward, clamped to 184 px. Opening the wheel resets the selector
        /// to the centre. The return value tells Update to suspend other input while the wheel is
        /// open.
        /// </summary>
        private bool UpdateMetalWheel(Player player)
        {
            bool held = IsShortcutHeld(metalWheelKey.Value);
            if (held)
            {
                if (!metalWheelWasHeld)
                {
                    metalWheelSelector = Vector2.zero;
                }

                Vector2 mouseDelta = new Vector2(Input.GetAxisRaw("Mouse X"), -Input.GetAxisRaw("Mouse Y")) * 12f;
                metalWheelSelector = Vector2.ClampMagnitude(metalWheelSelector + mouseDelta, 184f);

                // Left click tests the five metal boxes first and then the three ammo boxes. The
                // boxes do not overlap, so at most one action fires per click.
                if (Input.GetMouseButtonDown(0))
                {
                    Vector2 cursor = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) + metalWheelSelector;
                    GetMetalWheelOptionRects(out Rect ironRect, out Rect steelRect, out Rect pewterRect, out Rect tinRect, out Rect copperRect);
                    GetAmmoWheelOptionRects(out Rect coinRect, out Rect bronzeNailRect, out Rect ironNailRect);
                    if (ironRect.Contains(cursor))
                    {
                        ToggleMetalBurn(MetalType.Iron);
                    }
                    else if (steelRect.Contains(cursor))
                    {
                        ToggleMetalBurn(MetalType.Steel);
                    }
                    else if (pewterRect.Contains(cursor))
                    {
                        ToggleMetalBurn(MetalType.Pewter);
                    }
                    else if (tinRect.Contains(cursor))
                    {
                        ToggleMetalBurn(MetalType.Tin);
                    }
                    else if (copperRect.Contains(cursor))
                    {
                        ToggleMetalBurn(MetalType.Copper);
                    }
                    else if (coinRect.Contains(cursor))
                    {
                        SelectCoinshotAmmo(CoinshotAmmoType.Coin);
                    }
                    else if (bronzeNailRect.Contains(cursor))
                    {
                        SelectCoinshotAmmo(CoinshotAmmoType.BronzeNail);
                    }
                    else if (ironNailRect.Contains(cursor))
                    {
                        SelectCoinshotAmmo(CoinshotAmmoType.IronNail);
                    }
                }

                // Right click acts only on metal boxes and drinks that metal's vial.
                if (Input.GetMouseButtonDown(1))
                {
                    Vector2 cursor = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) + metalWheelSelector;
                    GetMetalWheelOptionRects(out Rect ironRect, out Rect steelRect, out Rect pewterRect, out Rect tinRect, out Rect copperRect);
                    if (ironRect.Contains(cursor))
                    {
                        TryRefillAccessibleReserve(player, MetalType.Iron);
                    }
                    else if (steelRect.Contains(cursor))
                    {
                        TryRefillAccessibleReserve(player, MetalType.Steel);
                    }
                    else if (pewterRect.Contains(cursor))
                    {
                        TryRefillAccessibleReserve(player, MetalType.Pewter);
                    }
                    else if (tinRect.Contains(cursor))
                    {
                        TryRefillAccessibleReserve(player, MetalType.Tin);
                    }
                    else if (copperRect.Contains(cursor))
                    {
                        TryRefillAccessibleReserve(player, MetalType.Copper);
                    }
                }
            }
            else if (metalWheelWasHeld)
            {
                CloseMetalWheelIfNeeded();
            }

            metalWheelWasHeld = held;
            return held;
        }

        /// <summary>
        /// Iron and Steel toggle without any reserve check. Pewter, Tin and Copper refuse to turn
        /// on at or below 0.0001 reserve, but can always be turned off. The final branches handle
        /// Copper, the only wheel metal left at that point.
        /// </summary>
        private void ToggleMetalBurn(MetalType metal)
        {
            if (!HasMetalAccess(metal))
            {
                ShowCenterMessage(metal.ToString() + " is locked for " + GetAllomancerTitle(allomancerType) + ".");
            }
            else if (metal == MetalType.Iron)
            {
                ironBurning = !ironBurning;
                ShowCenterMessage("Iron " + (ironBurning ? "burning" : "off"));
            }
            else if (metal == MetalType.Steel)
            {
                steelBurning = !steelBurning;
                ShowCenterMessage("Steel " + (steelBurning ? "burning" : "off"));
            }
            else if (metal == MetalType.Pewter)
            {
                if (!pewterBurning && pewterReserve <= 0.0001f)
                {
                    NotifyReserveEmpty(MetalType.Pewter);
                }
                else
                {
                    pewterBurning = !pewterBurning;
                    ShowCenterMessage("Pewter " + (pewterBurning ? "burning" : "off"));
                }
            }
            else if (metal == MetalType.Tin)
            {
                if (!tinBurning && tinReserve <= 0.0001f)
                {
                    NotifyReserveEmpty(MetalType.Tin);
                }
                else
                {
                    tinBurning = !tinBurning;
                    ShowCenterMessage("Tin " + (tinBurning ? "burning" : "off"));
                }
            }
            else if (!copperBurning && copperReserve <= 0.0001f)
            {
                NotifyReserveEmpty(MetalType.Copper);
            }
            else
            {
                copperBurning = !copperBurning;
                ShowCenterMessage("Copper " + (copperBurning ? "burning" : "off"));
            }
        }

        /// <summary>
        /// Changes only the ammo choice; FireCoinshot checks that the item exists when firing.
        /// </summary>
        private void SelectCoinshotAmmo(CoinshotAmmoType ammoType)
        {
            selectedCoinshotAmmo = ammoType;
            ShowCenterMessage(GetCoinshotAmmoDisplayName(ammoType) + " selected.");
        }

        /// <summary>
        /// Blocks metals the current type cannot use before looking for a vial.
        /// </summary>
        private void TryRefillAccessibleReserve(Player player, MetalType metal)
        {
            if (!HasMetalAccess(metal))
            {
                ShowCenterMessage(metal.ToString() + " is locked for " + GetAllomancerTitle(allomancerType) + ".");
                return;
            }
            RefillSingleReserve(player, metal);
        }

        /// <summary>
        /// Resets the selector only on the frame the wheel was open, so it can be called every
        /// frame.
        /// </summary>
        private void CloseMetalWheelIfNeeded()
        {
            if (!metalWheelWasHeld)
            {
                return;
            }
            metalWheelWasHeld = false;
            metalWheelSelector = Vector2.zero;
        }

        /// <summary>
        /// Fixed layout around the screen centre: Tin above, Iron left, Steel right, Copper and
        /// Pewter below, each 86 × 64 px. Hit-testing and drawing both call this, so they cannot
        /// disagree.
        /// </summary>
        private static void GetMetalWheelOptionRects(out Rect ironRect, out Rect steelRect, out Rect pewterRect, out Rect tinRect, out Rect copperRect)
        {
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            ironRect = new Rect(center.x - 157f, center.y - 69f, 86f, 64f);
            steelRect = new Rect(center.x + 71f, center.y - 69f, 86f, 64f);
            pewterRect = new Rect(center.x + 27f, center.y + 65f, 86f, 64f);
            tinRect = new Rect(center.x - 43f, center.y - 152f, 86f, 64f);
            copperRect = new Rect(center.x - 113f, center.y + 65f, 86f, 64f);
        }

        /// <summary>
        /// An ammo row 145 px below the centre: three 80 × 52 boxes at x offsets −126, −40 and +46,
        /// leaving 6 px gaps.
        /// </summary>
        private static void GetAmmoWheelOptionRects(out Rect coinRect, out Rect bronzeNailRect, out Rect ironNailRect)
        {
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            coinRect = new Rect(center.x - 126f, center.y + 145f, 80f, 52f);
            bronzeNailRect = new Rect(center.x - 40f, center.y + 145f, 80f, 52f);
            ironNailRect = new Rect(center.x + 46f, center.y + 145f, 80f, 52f);
        }

        /// <summary>
        /// A locked anchor is kept down to 0.5 m, although FindBestAnchor only offers anchors from
        /// 0.75 m out.
        /// </summary>
        private bool IsAnchorInRange(Player player, Transform anchor)
        {
            if (anchor == null)
            {
                return false;
            }
            float distance = Vector3.Distance(player.GetCenterPoint(), anchor.position);
            return distance >= 0.5f && distance <= targetRange.Value;
        }

        /// <summary>
        /// Gathers every collider within range and maps each one to a metal anchor. Instance ids
        /// remove anchors reached through several colliders. Every anchor between 0.75 m and the
        /// range is visible, but only those within the cone are scored, as angle × 4 + distance ×
        /// 0.15. Example: 5° at 30 m scores 24.5, and 2° at 10 m scores 9.5 and wins. Returns null
        /// without a camera.
        /// </summary>
        private Transform? FindBestAnchor(Player player, out List<Transform> visibleAnchors)
        {
            visibleAnchors = new List<Transform>();
            Camera? camera = Camera.main;
            if (camera == null)
            {
                return null;
            }
            Vector3 origin = player.GetCenterPoint();
            Vector3 forward = camera.transform.forward;
            Collider[] colliders = Physics.OverlapSphere(origin, targetRange.Value);
            HashSet<int> ids = new HashSet<int>();
            Transform? best = null;
            float bestScore = float.MaxValue;
            foreach (Collider collider in colliders)
            {
                Transform? anchor = GetMetalAnchor(collider);
                if (anchor == null || !ids.Add(anchor.gameObject.GetInstanceID()))
                {
                    continue;
                }
                Vector3 toAnchor = anchor.position - origin;
                float distance = toAnchor.magnitude;
                if (distance < 0.75f || distance > targetRange.Value)
                {
                    continue;
                }
                visibleAnchors.Add(anchor);
                float angle = Vector3.Angle(forward, toAnchor);
                if (angle > targetingConeDegrees.Value)
                {
                    continue;
                }
                float score = angle * 4f + distance * 0.15f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = anchor;
                }
            }
            // Nearest first, so the line cap in DrawAnchorLines keeps the closest anchors.
            visibleAnchors.Sort((left, right) => (left.position - origin).sqrMagnitude.CompareTo((right.position - origin).sqrMagnitude));
            return best;
        }

        /// <summary>
        /// Requires the main key and every listed modifier to be held; unlisted keys held at the
        /// same time do not block it. A main key of None never counts, so unbinding a control
        /// disables it.
        /// </summary>
        private static bool IsShortcutHeld(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The default Push and Pull keys are the mouse buttons, so base attacks are blocked for
        /// the local player while the mode key or wheel key is held.
        /// </summary>
        internal static bool ShouldBlockVanillaAttacks(Player player)
        {
            return Instance != null && player == Player.m_localPlayer && (IsShortcutHeld(Instance.modeKey.Value) || Instance.IsMetalWheelOpen());
        }

        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        private static class PlayerAttackInputPatch
        {
            /// <summary>
            /// Returning false from a Harmony prefix skips the original PlayerAttackInput.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                return !ShouldBlockVanillaAttacks(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        private static class LandingRollGroundContactPatch
        {
            /// <summary>
            /// Runs before the game's own ground-contact update, but only on an update where the
            /// local player has ground contact. This lets a buffered roll fire on the touchdown
            /// frame even if the ray probe in UpdateLandingRoll missed it.
            /// ActivateBufferedLandingRoll does nothing unless a request is pending.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                if (Instance == null || __instance != Player.m_localPlayer || GroundContactField == null || !(bool)GroundContactField.GetValue(__instance))
                {
                    return;
                }
                Instance.ActivateBufferedLandingRoll(Player.m_localPlayer);
            }
        }
        /// <summary>
        /// Edge version of IsShortcutHeld: the main key must go down this frame, and modifiers only
        /// need to be held.
        /// </summary>
        private static bool IsShortcutDown(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every failure check runs before the coin is removed, so a failed throw costs nothing.
        /// The coin is spawned 0.8 m ahead of the eyes with random rotation.
        /// </summary>
        private void ThrowCoin(Player player)
        {
            Inventory? inventory = player.GetInventory();
            if (inventory == null || !inventory.HaveItem("$item_coins", true))
            {
                ShowCenterMessage("You need a coin to throw.");
                return;
            }
            if (ZNetScene.instance == null)
            {
                return;
            }
            GameObject? coinsPrefab = ZNetScene.instance.GetPrefab("Coins");
            Camera? camera = Camera.main;
            if (coinsPrefab == null || camera == null)
            {
                Logger.LogWarning("Could not find the vanilla Coins prefab or main camera.");
                return;
            }
            inventory.RemoveItem("$item_coins", 1, -1, true);
            Vector3 forward = camera.transform.forward.normalized;
            Vector3 spawnPosition = player.GetEyePoint() + forward * 0.8f;
            GameObject coin = UnityEngine.Object.Instantiate(coinsPrefab, spawnPosition, UnityEngine.Random.rotation);
            PlaySound("sfx_coins_placed", spawnPosition);
            ItemDrop? itemDrop = coin.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                // The copy of the prefab is forced to a stack of one, so picking it up returns
                // exactly one coin.
                itemDrop.m_itemData.m_stack = 1;
            }
            Rigidbody? body = coin.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = coin.GetComponentInChildren<Rigidbody>();
            }
            if (body != null)
            {
                Rigidbody? playerBody = player.GetComponent<Rigidbody>();
                Vector3 inheritedVelocity = playerBody != null ? playerBody.linearVelocity : Vector3.zero;
                // The player's velocity is added to the throw. Example: throw speed 18 forward
                // while running 6 forward gives 24.
                body.linearVelocity = forward * coinThrowSpeed.Value + inheritedVelocity;
                body.angularVelocity = UnityEngine.Random.onUnitSphere * 18f;
                // TryMoveLooseAmmunition later reads this component's IsSettled flag.
                body.gameObject.AddComponent<DownwardAnchorSettler>().Configure(forward, false);
            }
        }

        /// <summary>
        /// The order is cooldown, ammo in inventory, prefab and camera, reserve, then item removal.
        /// A failure before the reserve step spends nothing. The reserve cost is multiplied when
        /// flaring: 6 × 3.5 = 21 by default.
        /// </summary>
        private void FireCoinshot(Player player)
        {
            if (Time.time - lastCoinshotTime < coinshotCooldown.Value)
            {
                return;
            }
            Inventory? inventory = player.GetInventory();
            string ammoItemName = GetCoinshotAmmoItemName(selectedCoinshotAmmo);
            string ammoDisplayName = GetCoinshotAmmoDisplayName(selectedCoinshotAmmo);
            if (inventory == null || !inventory.HaveItem(ammoItemName, true))
            {
                ShowCenterMessage("You need " + GetCoinshotAmmoArticle(selectedCoinshotAmmo) + " " + ammoDisplayName + " to fire.");
                return;
            }
            if (ZNetScene.instance == null)
            {
                return;
            }
            string ammoPrefabName = GetCoinshotAmmoPrefabName(selectedCoinshotAmmo);
            GameObject? ammoPrefab = ZNetScene.instance.GetPrefab(ammoPrefabName);
            Camera? camera = Camera.main;
            if (ammoPrefab == null || camera == null)
            {
                Logger.LogWarning("Could not find the vanilla " + ammoPrefabName + " prefab or main camera.");
                return;
            }
            if (!TryConsumeReserve(MetalType.Steel, coinshotReserveCost.Value * GetFlareDrainMultiplier()))
            {
                NotifyReserveEmpty(MetalType.Steel);
                return;
            }
            inventory.RemoveItem(ammoItemName, 1, -1, true);
            Vector3 forward = camera.transform.forward.normalized;
            Vector3 spawnPosition = player.GetEyePoint() + forward * 1.1f;
            GameObject ammunition = UnityEngine.Object.Instantiate(ammoPrefab, spawnPosition, UnityEngine.Random.rotation);
            PlaySound("sfx_arbalest_fire", spawnPosition);
            ItemDrop? itemDrop = ammunition.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                itemDrop.m_itemData.m_stack = 1;
            }
            Rigidbody? body = ammunition.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = ammunition.GetComponentInChildren<Rigidbody>();
            }
            if (body == null)
            {
                Logger.LogWarning("The spawned " + ammoDisplayName + " has no Rigidbody.");
                return;
            }
            Rigidbody? playerBody = player.GetComponent<Rigidbody>();
            Vector3 inheritedVelocity = playerBody != null ? playerBody.linearVelocity : Vector3.zero;
            // Gravity is off and collision is continuous, because at 80 m/s the body moves about
            // 1.3 m per frame at 60 fps and discrete checks could miss thin colliders.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.useGravity = false;
            body.linearVelocity = forward * coinshotSpeed.Value + inheritedVelocity;
            body.angularVelocity = UnityEngine.Random.onUnitSphere * 30f;
            body.gameObject.AddComponent<DownwardAnchorSettler>().Configure(forward, selectedCoinshotAmmo != CoinshotAmmoType.Coin);
            body.gameObject.AddComponent<CoinshotProjectile>().Configure(player, GetCoinshotAmmoDamage(selectedCoinshotAmmo), forward, coinshotSpeed.Value, coinshotLifetime.Value);
            lastCoinshotTime = Time.time;
        }

        /// <summary>
        /// Coin is the fallback for any other ammo value in this and the following mapping helpers.
        /// </summary>
        private float GetCoinshotAmmoDamage(CoinshotAmmoType ammoType)
        {
            if (ammoType == CoinshotAmmoType.BronzeNail)
            {
                return bronzeNailDamage.Value;
            }

            return ammoType == CoinshotAmmoType.IronNail ? ironNailDamage.Value : coinshotDamage.Value;
        }

        private static string GetCoinshotAmmoPrefabName(CoinshotAmmoType ammoType)
        {
            if (ammoType == CoinshotAmmoType.BronzeNail)
            {
                return "BronzeNails";
            }

            return ammoType == CoinshotAmmoType.IronNail ? "IronNails" : "Coins";
        }

        private static string GetCoinshotAmmoItemName(CoinshotAmmoType ammoType)
        {
            if (ammoType == CoinshotAmmoType.BronzeNail)
            {
                return "$item_bronzenails";
            }

            return ammoType == CoinshotAmmoType.IronNail ? "$item_ironnails" : "$item_coins";
        }

        private static string GetCoinshotAmmoDisplayName(CoinshotAmmoType ammoType)
        {
            if (ammoType == CoinshotAmmoType.BronzeNail)
            {
                return "Bronze Nail";
            }

            return ammoType == CoinshotAmmoType.IronNail ? "Iron Nail" : "Coin";
        }

        /// <summary>
        /// "an" is used only for Iron Nail.
        /// </summary>
        private static string GetCoinshotAmmoArticle(CoinshotAmmoType ammoType)
        {
            return ammoType == CoinshotAmmoType.IronNail ? "an" : "a";
        }

        /// <summary>
        /// Does nothing when the message HUD does not exist, for example before the game UI is up.
        /// </summary>
        private static void ShowCenterMessage(string message)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
            }
        }

        /// <summary>
        /// Spawns the sound prefab at the position and scales every AudioSource in it by the
        /// clamped product of the master and cue volumes. Example: 0.55 × 0.65 gives 0.3575. The
        /// instance is destroyed after 10 s whether or not it has finished.
        /// </summary>
        private void PlaySound(string prefabName, Vector3 position, float cueVolume = 1f)
        {
            if (soundsEnabled == null || !soundsEnabled.Value || soundVolume.Value <= 0f || ZNetScene.instance == null)
            {
                return;
            }
            GameObject? soundPrefab = ZNetScene.instance.GetPrefab(prefabName);
            if (soundPrefab == null)
            {
                if (missingSoundPrefabs.Add(prefabName))
                {
                    Logger.LogWarning("Sound prefab not found: " + prefabName);
                }
                return;
            }
            GameObject instance = UnityEngine.Object.Instantiate(soundPrefab, position, Quaternion.identity);
            float volume = Mathf.Clamp01(soundVolume.Value * cueVolume);
            foreach (AudioSource source in instance.GetComponentsInChildren<AudioSource>(true))
            {
                source.volume *= volume;
            }
            UnityEngine.Object.Destroy(instance, 10f);
        }

        /// <summary>
        /// Runs only when the Player object changes. The previous owner's reserves are saved into
        /// that owner's custom data first, before the fields are overwritten.
        /// </summary>
        private void EnsureReserveLoaded(Player player)
        {
            if (reserveOwner == player)
            {
                return;
            }

            if (reserveOwner != null)
            {
                PersistReserve();
            }
            reserveOwner = player;
            // The Tin Senses effect, if added, was added to the previous Player object.
            tinFinderAdded = false;
            // The fallback for missing per-metal keys is the old single shared value if present,
            // otherwise the starting reserve clamped to the maximum.
            float fallback = TryLoadReserve(player, ReserveDataKey, out float legacyReserve) ? legacyReserve : Mathf.Clamp(startingReserve.Value, 0f, maximumReserve.Value);
            bool hasIron = TryLoadReserve(player, IronReserveDataKey, out ironReserve);
            bool hasSteel = TryLoadReserve(player, SteelReserveDataKey, out steelReserve);
            bool hasPewter = TryLoadReserve(player, PewterReserveDataKey, out pewterReserve);
            bool hasTin = TryLoadReserve(player, TinReserveDataKey, out tinReserve);
            bool hasCopper = TryLoadReserve(player, CopperReserveDataKey, out copperReserve);
            if (!hasIron) ironReserve = fallback;
            if (!hasSteel) steelReserve = fallback;
            if (!hasPewter) pewterReserve = fallback;
            if (!hasTin) tinReserve = fallback;
            if (!hasCopper) copperReserve = fallback;
            ironReserve = Mathf.Clamp(ironReserve, 0f, maximumReserve.Value);
            steelReserve = Mathf.Clamp(steelReserve, 0f, maximumReserve.Value);
            pewterReserve = Mathf.Clamp(pewterReserve, 0f, maximumReserve.Value);
            tinReserve = Mathf.Clamp(tinReserve, 0f, maximumReserve.Value);
            copperReserve = Mathf.Clamp(copperReserve, 0f, maximumReserve.Value);
            // If any key was missing, all five are written at once, so the next load finds every
            // key.
            reserveDirty = !hasIron || !hasSteel || !hasPewter || !hasTin || !hasCopper;
            if (reserveDirty)
            {
                PersistReserve();
            }
        }

        /// <summary>
        /// A stored name is parsed case-insensitively. With no stored type, a character that
        /// already has any reserve key is treated as Mistborn, and one with none as Unawakened. The
        /// result is written back so the next load takes the first branch.
        /// </summary>
        private void EnsureAllomancerTypeLoaded(Player player)
        {
            if (allomancerOwner == player)
            {
                return;
            }

            allomancerOwner = player;
            if (player.m_customData.TryGetValue(AllomancerTypeDataKey, out string storedType) && Enum.TryParse(storedType, true, out AllomancerType parsedType))
            {
                allomancerType = parsedType;
            }
            else
            {
                bool hasMetalData = player.m_customData.ContainsKey(IronReserveDataKey) || player.m_customData.ContainsKey(SteelReserveDataKey) || player.m_customData.ContainsKey(PewterReserveDataKey) || player.m_customData.ContainsKey(TinReserveDataKey) || player.m_customData.ContainsKey(CopperReserveDataKey) || player.m_customData.ContainsKey(ReserveDataKey);
                SetAllomancerType(player, hasMetalData ? AllomancerType.Mistborn : AllomancerType.Unawakened);
            }
        }

        /// <summary>
        /// Updates the cache and the custom data together, so the stored type always matches the
        /// field for this owner.
        /// </summary>
        private void SetAllomancerType(Player player, AllomancerType type)
        {
            allomancerOwner = player;
            allomancerType = type;
            player.m_customData[AllomancerTypeDataKey] = type.ToString();
        }

        /// <summary>
        /// Mistborn can use every metal, a misting only its one metal, and Unawakened none.
        /// Combined is never granted to a non-Mistborn, so callers check it separately.
        /// </summary>
        private bool HasMetalAccess(MetalType metal)
        {
            if (allomancerType == AllomancerType.Mistborn)
            {
                return true;
            }

            return (metal == MetalType.Iron && allomancerType == AllomancerType.IronMisting) ||
                (metal == MetalType.Steel && allomancerType == AllomancerType.SteelMisting) ||
                (metal == MetalType.Pewter && allomancerType == AllomancerType.PewterMisting) ||
                (metal == MetalType.Tin && allomancerType == AllomancerType.TinMisting) ||
                (metal == MetalType.Copper && allomancerType == AllomancerType.CopperMisting);
        }

        private static string GetAllomancerTitle(AllomancerType type)
        {
            if (type == AllomancerType.IronMisting)
            {
                return "Iron Misting (Lurcher)";
            }
            if (type == AllomancerType.SteelMisting)
            {
                return "Steel Misting (Coinshot)";
            }
            if (type == AllomancerType.PewterMisting)
            {
                return "Pewter Misting (Pewterarm)";
            }
            if (type == AllomancerType.TinMisting)
            {
                return "Tin Misting (Tineye)";
            }
            if (type == AllomancerType.CopperMisting)
            {
                return "Copper Misting (Smoker)";
            }
            return type == AllomancerType.Mistborn ? "Mistborn" : "Unawakened";
        }

        /// <summary>
        /// Invariant culture matches the "R" strings written by PersistReserve, so saves load the
        /// same under any locale. The value is 0 when the key is missing or cannot be parsed.
        /// </summary>
        private static bool TryLoadReserve(Player player, string key, out float value)
        {
            value = 0f;
            return player.m_customData.TryGetValue(key, out string? saved) && float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Any value not listed, including Combined, returns the Copper reserve.
        /// </summary>
        private float GetReserve(MetalType metal)
        {
            if (metal == MetalType.Iron) return ironReserve;
            if (metal == MetalType.Steel) return steelReserve;
            if (metal == MetalType.Pewter) return pewterReserve;
            if (metal == MetalType.Tin) return tinReserve;
            return copperReserve;
        }
        /// <summary>
        /// Clamps to [0, maximum] and marks the reserves as needing a save. The Combined value
        /// changes no field but still sets that mark.
        /// </summary>
        private void SetReserve(MetalType metal, float value)
        {
            value = Mathf.Clamp(value, 0f, maximumReserve.Value);
            if (metal == MetalType.Iron) ironReserve = value;
            else if (metal == MetalType.Steel) steelReserve = value;
            else if (metal == MetalType.Pewter) pewterReserve = value;
            else if (metal == MetalType.Tin) tinReserve = value;
            else if (metal == MetalType.Copper) copperReserve = value;
            reserveDirty = true;
        }

        /// <summary>
        /// A cost of zero or less succeeds without touching anything. A tolerance of 0.0001 lets a
        /// reserve just under the cost still pay. Example: 0.5 held and 0.50005 asked succeeds and
        /// clamps to 0.
        /// </summary>
        private bool TryConsumeReserve(MetalType metal, float amount)
        {
            if (amount <= 0f)
            {
                return true;
            }
            float current = GetReserve(metal);
            if (current + 0.0001f < amount)
            {
                return false;
            }
            SetReserve(metal, current - amount);
            return true;
        }

        /// <summary>
        /// Only metals that are burning and accessible contribute. Each first pays up to half the
        /// cost, Iron then covers what is left, and Steel covers anything still left. Example: a
        /// cost of 1 with Iron at 0.2 and Steel at 10 takes 0.2 Iron and 0.8 Steel. With only Iron
        /// burning, Iron pays the whole cost.
        /// </summary>
        private bool TryConsumeSightReserve(float amount)
        {
            bool ironActive = ironBurning && HasMetalAccess(MetalType.Iron);
            bool steelActive = steelBurning && HasMetalAccess(MetalType.Steel);
            float ironAvailable = ironActive ? ironReserve : 0f;
            float steelAvailable = steelActive ? steelReserve : 0f;
            if (ironAvailable + steelAvailable + 0.0001f < amount)
            {
                return false;
            }

            float ironCost = ironActive ? Mathf.Min(ironAvailable, amount * 0.5f) : 0f;
            float steelCost = steelActive ? Mathf.Min(steelAvailable, amount * 0.5f) : 0f;
            float remaining = amount - ironCost - steelCost;
            if (remaining > 0f && ironActive)
            {
                float extraIron = Mathf.Min(ironAvailable - ironCost, remaining);
                ironCost += extraIron;
                remaining -= extraIron;
            }
            if (remaining > 0f && steelActive)
            {
                steelCost += remaining;
            }

            if (ironCost > 0f)
            {
                SetReserve(MetalType.Iron, ironReserve - ironCost);
            }
            if (steelCost > 0f)
            {
                SetReserve(MetalType.Steel, steelReserve - steelCost);
            }
            return true;
        }

        /// <summary>
        /// Compares the owner with the local player, so a stale owner never applies Pewter bonuses
        /// to a different Player object.
        /// </summary>
        private bool IsPewterActive()
        {
            return pewterBurning && HasMetalAccess(MetalType.Pewter) && pewterReserve > 0.0001f && reserveOwner == Player.m_localPlayer;
        }

        private bool IsCopperActive()
        {
            return copperBurning && HasMetalAccess(MetalType.Copper) && copperReserve > 0.0001f && reserveOwner == Player.m_localPlayer;
        }

        /// <summary>
        /// Flaring divides by the Iron and Steel force multiplier. Example: 0.35 ÷ 1.6 = 0.21875.
        /// The clamp keeps the result within 0.05 to 1.
        /// </summary>
        private float GetCopperVisibilityMultiplier()
        {
            float value = copperVisibilityMultiplier.Value;
            if (IsFlaring())
            {
                value /= flarePowerMultiplier.Value;
            }
            return Mathf.Clamp(value, 0.05f, 1f);
        }

        /// <summary>
        /// One metal that is burning, accessible and not empty is enough. Once it is true, every
        /// flare multiplier applies, including the drain multiplier on all active burns.
        /// </summary>
        private bool IsFlaring()
        {
            return flareKey != null && IsShortcutHeld(flareKey.Value) && Player.m_localPlayer != null && ((ironBurning && HasMetalAccess(MetalType.Iron) && ironReserve > 0.0001f) || (steelBurning && HasMetalAccess(MetalType.Steel) && steelReserve > 0.0001f) || (pewterBurning && HasMetalAccess(MetalType.Pewter) && pewterReserve > 0.0001f) || (tinBurning && HasMetalAccess(MetalType.Tin) && tinReserve > 0.0001f) || (copperBurning && HasMetalAccess(MetalType.Copper) && copperReserve > 0.0001f));
        }

        private float GetFlareDrainMultiplier()
        {
            return IsFlaring() ? flareDrainMultiplier.Value : 1f;
        }

        private float GetPewterBonusMultiplier()
        {
            return IsFlaring() ? flarePewterMultiplier.Value : 1f;
        }

        private float GetTinSenseMultiplier()
        {
            return IsFlaring() ? flareTinMultiplier.Value : 1f;
        }

        /// <summary>
        /// The refill key uses only a tincture and refills all five reserves. This path removes the
        /// item directly instead of calling ConsumeItem, so ConsumeMetalItemPatch does not run, and
        /// RestoreReserve here does the work.
        /// </summary>
        private void RefillReserve(Player player)
        {
            if (allomancerType == AllomancerType.Unawakened)
            {
                ShowCenterMessage("You have not awakened Allomancy.");
                return;
            }
            if (AllReservesFull())
            {
                ShowCenterMessage("All metal reserves are already full.");
                return;
            }
            Inventory? inventory = player.GetInventory();
            ItemDrop.ItemData? tincture = FindTincture(inventory);
            if (tincture == null)
            {
                ShowCenterMessage("You need an Allomantic Tincture to refill every reserve.");
                return;
            }
            inventory.RemoveItem(tincture, 1);
            PlaySound("sfx_drink", player.GetCenterPoint());
            RestoreReserve(MetalType.Combined);
        }

        /// <summary>
        /// Treats a reserve within 0.01 of the maximum as full, so a vial is not spent on rounding
        /// leftovers.
        /// </summary>
        private void RefillSingleReserve(Player player, MetalType metal)
        {
            if (GetReserve(metal) >= maximumReserve.Value - 0.01f)
            {
                ShowCenterMessage(metal.ToString() + " reserve is already full.");
                return;
            }
            ItemDrop.ItemData? vial = FindConsumable(player.GetInventory(), metal);
            if (vial == null)
            {
                ShowCenterMessage("You need a " + metal.ToString() + " Vial.");
                return;
            }
            player.GetInventory().RemoveItem(vial, 1);
            PlaySound("sfx_drink", player.GetCenterPoint());
            RestoreReserve(metal);
        }

        /// <summary>
        /// Returns the first tincture in inventory order.
        /// </summary>
        private static ItemDrop.ItemData? FindTincture(Inventory inventory)
        {
            if (inventory == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (GetConsumableMetal(item) == MetalType.Combined)
                {
                    return item;
                }
            }
            return null;
        }

        private static ItemDrop.ItemData? FindConsumable(Inventory? inventory, MetalType metal)
        {
            if (inventory == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                MetalType? consumableMetal = GetConsumableMetal(item);
                if (consumableMetal == metal)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for any item that is not one of these consumables, which makes the consume
        /// patches pass other items through unchanged.
        /// </summary>
        private static MetalType? GetConsumableMetal(ItemDrop.ItemData? item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return null;
            }
            string prefabName = item.m_dropPrefab.name;
            if (prefabName.StartsWith(IronVialPrefabName, StringComparison.Ordinal))
            {
                return MetalType.Iron;
            }
            if (prefabName.StartsWith(SteelVialPrefabName, StringComparison.Ordinal))
            {
                return MetalType.Steel;
            }
            if (prefabName.StartsWith(PewterVialPrefabName, StringComparison.Ordinal))
            {
                return MetalType.Pewter;
            }
            if (prefabName.StartsWith(TinVialPrefabName, StringComparison.Ordinal))
            {
                return MetalType.Tin;
            }
            if (prefabName.StartsWith(CopperVialPrefabName, StringComparison.Ordinal))
            {
                return MetalType.Copper;
            }
            return prefabName.StartsWith(TincturePrefabName, StringComparison.Ordinal) ? MetalType.Combined : null;
        }

        private static bool IsLerasium(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(LerasiumPrefabName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Marks the player before dealing a 1,000,000 self-hit. The mark must exist before Damage
        /// runs, because death handling can happen inside that call.
        /// </summary>
        private void BeginLerasiumAscension(Player player)
        {
            EnsureAllomancerTypeLoaded(player);
            player.m_customData[LerasiumPendingDataKey] = "true";
            ShowCenterMessage("Lerasium burns through your body...");
            HitData hit = new HitData();
            hit.m_damage.m_damage = 1000000f;
            hit.m_hitType = HitData.HitType.Self;
            hit.m_point = player.GetCenterPoint();
            hit.m_dir = Vector3.down;
            player.Damage(hit);
        }

        /// <summary>
        /// A pending Lerasium death always makes the player Mistborn, turns Iron and Steel on, and
        /// skips the misting roll. Otherwise only an Unawakened character rolls: Random.value above
        /// the chance means no change, so 0.08 gives about an 8% awakening.
        /// </summary>
        private void HandleAllomanticDeath(Player player)
        {
            EnsureAllomancerTypeLoaded(player);
            if (player.m_customData.ContainsKey(LerasiumPendingDataKey))
            {
                player.m_customData.Remove(LerasiumPendingDataKey);
                player.m_customData[LerasiumRespawnMessageDataKey] = "mistborn";
                SetAllomancerType(player, AllomancerType.Mistborn);
                ironBurning = true;
                steelBurning = true;
                return;
            }
            if (allomancerType != AllomancerType.Unawakened || UnityEngine.Random.value > mistingChanceOnDeath.Value)
            {
                return;
            }
            // The integer Random.Range excludes its upper bound, so the +1 makes 1 to 5 possible.
            // The default arm maps 5 to CopperMisting.
            AllomancerType mistingType = UnityEngine.Random.Range((int)AllomancerType.IronMisting, (int)AllomancerType.CopperMisting + 1) switch
            {
                (int)AllomancerType.IronMisting => AllomancerType.IronMisting,
                (int)AllomancerType.SteelMisting => AllomancerType.SteelMisting,
                (int)AllomancerType.PewterMisting => AllomancerType.PewterMisting,
                (int)AllomancerType.TinMisting => AllomancerType.TinMisting,
                _ => AllomancerType.CopperMisting
            };
            SetAllomancerType(player, mistingType);
            player.m_customData[LerasiumRespawnMessageDataKey] = "misting";
        }

        /// <summary>
        /// Waits while the player is dead. The first live frame that sees the key for this Player
        /// starts a 2.5 s timer on unscaled time. The message is then shown once and the key
        /// deleted, so it survives a quit until it has been shown.
        /// </summary>
        private void TryShowAwakeningMessage(Player player)
        {
            if (player == null || player.IsDead() || MessageHud.instance == null || !player.m_customData.TryGetValue(LerasiumRespawnMessageDataKey, out string awakeningType))
            {
                return;
            }
            if (awakeningMessageOwner != player)
            {
                awakeningMessageOwner = player;
                awakeningMessageReadyTime = Time.unscaledTime + 2.5f;
                return;
            }
            if (Time.unscaledTime < awakeningMessageReadyTime)
            {
                return;
            }
            string message = string.Equals(awakeningType, "misting", StringComparison.OrdinalIgnoreCase) ? "You feel something burning inside you." : "You feel your whole body burn with power!";
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
            player.m_customData.Remove(LerasiumRespawnMessageDataKey);
            awakeningMessageOwner = null;
            awakeningMessageReadyTime = float.PositiveInfinity;
        }

        /// <summary>
        /// Checks all five reserves, including metals the current type cannot use.
        /// </summary>
        private bool AllReservesFull()
        {
            float max = maximumReserve.Value - 0.01f;
            return ironReserve >= max && steelReserve >= max && pewterReserve >= max && tinReserve >= max && copperReserve >= max;
        }

        /// <summary>
        /// Saves immediately instead of waiting for the 0.5 s throttle, so a refill is in custom
        /// data straight away.
        /// </summary>
        private void RestoreReserve(MetalType metal)
        {
            if (metal == MetalType.Combined)
            {
                SetReserve(MetalType.Iron, maximumReserve.Value);
                SetReserve(MetalType.Steel, maximumReserve.Value);
                SetReserve(MetalType.Pewter, maximumReserve.Value);
                SetReserve(MetalType.Tin, maximumReserve.Value);
                SetReserve(MetalType.Copper, maximumReserve.Value);
                ShowCenterMessage("All metal reserves completely replenished.");
            }
            else
            {
                SetReserve(metal, maximumReserve.Value);
                ShowCenterMessage(metal.ToString() + " reserve completely replenished.");
            }
            PersistReserve();
        }

        /// <summary>
        /// One throttle covers every metal, so two metals running dry together produce one message.
        /// </summary>
        private void NotifyReserveEmpty(MetalType metal)
        {
            if (Time.time - lastEmptyMessageTime < 1.5f)
            {
                return;
            }
            lastEmptyMessageTime = Time.time;
            if (reserveOwner != null)
            {
                PlaySound("sfx_gui_button", reserveOwner.GetCenterPoint(), 0.65f);
            }

            ShowCenterMessage(metal.ToString() + " reserve empty — use its vial or an Allomantic Tincture.");
        }

        private void PersistReserveIfNeeded()
        {
            if (reserveDirty && Time.time - lastReserveSaveTime >= 0.5f)
            {
                PersistReserve();
            }
        }

        /// <summary>
        /// The "R" format writes each float so it parses back to the same value. Only the five
        /// per-metal keys are written.
        /// </summary>
        private void PersistReserve()
        {
            if (reserveOwner == null)
            {
                return;
            }
            reserveOwner.m_customData[IronReserveDataKey] = ironReserve.ToString("R", CultureInfo.InvariantCulture);
            reserveOwner.m_customData[SteelReserveDataKey] = steelReserve.ToString("R", CultureInfo.InvariantCulture);
            reserveOwner.m_customData[PewterReserveDataKey] = pewterReserve.ToString("R", CultureInfo.InvariantCulture);
            reserveOwner.m_customData[TinReserveDataKey] = tinReserve.ToString("R", CultureInfo.InvariantCulture);
            reserveOwner.m_customData[CopperReserveDataKey] = copperReserve.ToString("R", CultureInfo.InvariantCulture);
            reserveDirty = false;
            lastReserveSaveTime = Time.time;
        }

        /// <summary>
        /// Checks in priority order. A building piece counts if any of its build resources or its
        /// name contains a metal token. An item drop counts by prefab name or display name.
        /// Otherwise the name of the collider's hierarchy root is tested. The returned transform is
        /// the whole object, which lets FindBestAnchor merge that object's colliders.
        /// </summary>
        private Transform? GetMetalAnchor(Collider collider)
        {
            Piece? piece = collider.GetComponentInParent<Piece>();
            if (piece != null && (RequirementsContainMetal(piece.m_resources) || ContainsMetalToken(piece.name)))
            {
                return piece.transform;
            }
            ItemDrop? itemDrop = collider.GetComponentInParent<ItemDrop>();
            if (itemDrop != null && (ContainsMetalToken(itemDrop.name) || ContainsMetalToken(itemDrop.m_itemData?.m_shared?.m_name)))
            {
                return itemDrop.transform;
            }
            Transform root = collider.transform.root;
            return ContainsMetalToken(root.name) ? root : null;
        }

        /// <summary>
        /// Tolerates a null array and null entries. One metal resource is enough.
        /// </summary>
        private bool RequirementsContainMetal(Piece.Requirement[] requirements)
        {
            if (requirements == null)
            {
                return false;
            }
            foreach (Piece.Requirement requirement in requirements)
            {
                ItemDrop? item = requirement?.m_resItem;
                if (item != null && (ContainsMetalToken(item.name) || ContainsMetalToken(item.m_itemData?.m_shared?.m_name)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lowercases the value and matches tokens as substrings, so a token counts anywhere inside
        /// a longer name. The extra tokens from the config are split and trimmed on every call, and
        /// empty pieces are skipped.
        /// </summary>
        private bool ContainsMetalToken(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            string lowered = value.ToLowerInvariant();
            foreach (string token in DefaultMetalTokens)
            {
                if (lowered.Contains(token))
                {
                    return true;
                }
            }
            foreach (string extraToken in extraMetalTokens.Value.Split(','))
            {
                string trimmed = extraToken.Trim().ToLowerInvariant();
                if (trimmed.Length > 0 && lowered.Contains(trimmed))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Kept in lowercase because only the tested value is lowercased before comparing.
        /// </summary>
        private static readonly string[] DefaultMetalTokens = {
            "copper", "tin", "bronze", "iron", "silver", "black metal", "blackmetal", "flametal", "metal", "chain", "coin"
        };

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class PewterPhysicalDamagePatch
        {
            /// <summary>
            /// The landing-roll reduction is applied first, and Pewter's fall reduction multiplies
            /// on top of it. Example: 40 fall damage with a 0.5 roll gives 20, and Pewter at 0.65
            /// then gives 7. Flared values are clamped, so 0.65 × 1.75 becomes 0.95.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (Instance == null || hit == null)
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                // Decided before the landing roll changes the damage, so the roll cannot switch
                // Pewter's fall protection off.
                bool protectingFromFallDamage = __instance == Player.m_localPlayer && Instance.IsPewterActive() && hit.m_hitType == HitData.HitType.Fall && hit.m_damage.m_damage > 0f;
                Instance.ApplyLandingRollDamageReduction(__instance, hit);

                if (protectingFromFallDamage)
                {
                    float fallReduction = Mathf.Clamp(Instance.pewterFallDamageReduction.Value * Instance.GetPewterBonusMultiplier(), 0f, 0.95f);
                    hit.m_damage.m_damage *= 1f - fallReduction;
                }

                // The outgoing damage bonus applies whenever the local player is the attacker; it
                // scales only the physical damage types.
                if (attacker == Player.m_localPlayer && Instance.IsPewterActive())
                {
                    ScalePhysicalDamage(hit, 1f + Instance.pewterMeleeDamageBonus.Value * Instance.GetPewterBonusMultiplier());
                }
                // The incoming reductions cover poison, physical damage and knockback. Physical
                // resistance is skipped on a fall hit that Pewter already reduced.
                if (__instance == Player.m_localPlayer && Instance.IsPewterActive())
                {
                    float poisonReduction = Mathf.Clamp(Instance.pewterPoisonResistance.Value * Instance.GetPewterBonusMultiplier(), 0f, 0.95f);
                    hit.m_damage.m_poison *= 1f - poisonReduction;
                    if (!protectingFromFallDamage)
                    {
                        float physicalReduction = Mathf.Clamp(Instance.pewterPhysicalResistance.Value * Instance.GetPewterBonusMultiplier(), 0f, 0.9f);
                        ScalePhysicalDamage(hit, 1f - physicalReduction);
                    }

                    float knockbackReduction = Mathf.Clamp(Instance.pewterKnockbackResistance.Value * Instance.GetPewterBonusMultiplier(), 0f, 0.95f);
                    hit.m_pushForce *= 1f - knockbackReduction;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class ConsumeMetalItemPatch
        {
            /// <summary>
            /// Lerasium is refused only when the player is already Mistborn. A vial is refused
            /// without access to its metal, a tincture is refused for Unawakened characters, and
            /// either is refused when the reserves it fills are already full. Setting __result to
            /// false and returning false skips ConsumeItem and reports failure, so the item is
            /// kept.
            /// </summary>
            private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (IsLerasium(item) && Instance != null && __instance == Player.m_localPlayer)
                {
                    Instance.EnsureAllomancerTypeLoaded(__instance);
                    if (Instance.allomancerType == AllomancerType.Mistborn)
                    {
                        ShowCenterMessage("You are already Mistborn.");
                        __result = false;
                        return false;
                    }
                    return true;
                }
                MetalType? consumableMetal = GetConsumableMetal(item);
                if (!consumableMetal.HasValue || Instance == null || __instance != Player.m_localPlayer)
                {
                    return true;
                }

                Instance.EnsureAllomancerTypeLoaded(__instance);
                if (consumableMetal.Value != MetalType.Combined && !Instance.HasMetalAccess(consumableMetal.Value))
                {
                    ShowCenterMessage(consumableMetal.Value.ToString() + " is not one of your Allomantic metals.");
                    __result = false;
                    return false;
                }

                if (consumableMetal.Value == MetalType.Combined && Instance.allomancerType == AllomancerType.Unawakened)
                {
                    ShowCenterMessage("You have not awakened Allomancy.");
                    __result = false;
                    return false;
                }

                // The patch can run before Update has loaded reserves for this Player object, so
                // it loads them before the full check.
                Instance.EnsureReserveLoaded(__instance);
                bool alreadyFull = consumableMetal.Value == MetalType.Combined ? Instance.AllReservesFull() : Instance.GetReserve(consumableMetal.Value) >= Instance.maximumReserve.Value - 0.01f;
                if (alreadyFull)
                {
                    ShowCenterMessage(consumableMetal.Value == MetalType.Combined ? "All metal reserves are already full." : consumableMetal.Value.ToString() + " reserve is already full.");
                    __result = false;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Acts only when ConsumeItem succeeded. Lerasium starts the ascension and any metal
            /// item restores its reserves.
            /// </summary>
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                if (__result && IsLerasium(item) && Instance != null && __instance == Player.m_localPlayer)
                {
                    Instance.BeginLerasiumAscension(__instance);
                    return;
                }
                MetalType? consumableMetal = GetConsumableMetal(item);
                if (__result && consumableMetal.HasValue && Instance != null && __instance == Player.m_localPlayer)
                {
                    Instance.EnsureReserveLoaded(__instance);
                    Instance.RestoreReserve(consumableMetal.Value);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class AllomanticDeathPatch
        {
            /// <summary>
            /// Runs before the game's own OnDeath body, so the allomancer type and message key are
            /// already changed when that body runs.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (Instance != null && __instance == Player.m_localPlayer)
                {
                    Instance.HandleAllomanticDeath(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        private static class LerasiumChestLootPatch
        {
            /// <summary>
            /// Runs after a container gets its default items. The chance roll comes first, then the
            /// container name must contain "chest" or "treasure". When the container has a valid
            /// network view, only its owner adds the bead, so a bead is added once rather than by
            /// every client that generates the loot.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                if (Instance == null || ObjectDB.instance == null || UnityEngine.Random.value > Instance.lerasiumChestChance.Value)
                {
                    return;
                }
                string name = __instance.name.ToLowerInvariant();
                if (!name.Contains("chest") && !name.Contains("treasure"))
                {
                    return;
                }
                ZNetView? nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && !nview.IsOwner())
                {
                    return;
                }
                GameObject? lerasiumPrefab = ObjectDB.instance.GetItemPrefab(LerasiumPrefabName);
                Inventory? inventory = __instance.GetInventory();
                if (lerasiumPrefab != null && inventory != null && inventory.AddItem(lerasiumPrefab, 1))
                {
                    Instance.Logger.LogInfo("Added a Lerasium Bead to " + __instance.name + ".");
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        private static class PewterRunSpeedPatch
        {
            /// <summary>
            /// Run speed is multiplied by 1 + bonus. Example: 0.3 gives 1.3, and flaring at 1.75
            /// gives 1.525.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Instance != null && __instance == Player.m_localPlayer && Instance.IsPewterActive())
                {
                    __result *= 1f + Instance.pewterRunSpeedBonus.Value * Instance.GetPewterBonusMultiplier();
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
        private static class CoppercloudStealthPatch
        {
            /// <summary>
            /// Multiplies the stealth factor by the Copper multiplier, which is 0.35 by default and
            /// lower while flaring.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Instance != null && __instance == Player.m_localPlayer && Instance.IsCopperActive())
                {
                    __result *= Instance.GetCopperVisibilityMultiplier();
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        private static class PewterJogSpeedPatch
        {
            /// <summary>
            /// Jogging uses the same bonus as running.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Instance != null && __instance == Player.m_localPlayer && Instance.IsPewterActive())
                {
                    __result *= 1f + Instance.pewterRunSpeedBonus.Value * Instance.GetPewterBonusMultiplier();
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
        private static class PewterStaminaPatch
        {
            /// <summary>
            /// Changes the cost argument before UseStamina runs. The reduction is clamped to 0.9.
            /// Example: flaring 0.2 × 1.75 = 0.35 makes each cost 65% of normal.
            /// </summary>
            private static void Prefix(Player __instance, ref float v)
            {
                if (Instance != null && __instance == Player.m_localPlayer && Instance.IsPewterActive())
                {
                    float reduction = Mathf.Clamp(Instance.pewterStaminaReduction.Value * Instance.GetPewterBonusMultiplier(), 0f, 0.9f);
                    v *= 1f - reduction;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static class PewterCarryWeightPatch
        {
            /// <summary>
            /// The bonus is added, not multiplied: 75 by default, 131.25 while flaring.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                if (Instance != null && __instance == Player.m_localPlayer && Instance.IsPewterActive())
                {
                    __result += Instance.pewterCarryWeightBonus.Value * Instance.GetPewterBonusMultiplier();
                }
            }
        }

        [HarmonyPatch(typeof(Character), "Jump")]
        private static class PewterJumpPatch
        {
            /// <summary>
            /// Saves the private jump force in __state and raises it for this call only. The
            /// postfix restores it after every Jump call on any character, so the boost never
            /// builds up across jumps.
            /// </summary>
            private static void Prefix(Character __instance, ref float ___m_jumpForce, out float __state)
            {
                __state = ___m_jumpForce;
                if (Instance != null && __instance == Player.m_localPlayer && Instance.IsPewterActive())
                {
                    ___m_jumpForce *= 1f + Instance.pewterJumpBonus.Value * Instance.GetPewterBonusMultiplier();
                }
            }

            private static void Postfix(ref float ___m_jumpForce, float __state)
            {
                ___m_jumpForce = __state;
            }
        }

        /// <summary>
        /// Every line starts at the chest point. Each visible anchor except the selected one gets a
        /// faint pooled line, up to the cap and nearest first; pooled lines left over are disabled.
        /// EnsureAnchorLine guarantees anchorLine exists before it is recoloured.
        /// </summary>
        private void DrawAnchorLines(Player player, List<Transform> anchors, Transform? selectedAnchor)
        {
            EnsureAnchorLine();
            bool flaring = IsFlaring();
            anchorLine.startColor = flaring ? new Color(0.35f, 0.8f, 1.0f, 1.0f) : new Color(0.2f, 0.65f, 1.0f, 0.9f);
            anchorLine.endColor = flaring ? new Color(0.55f, 0.9f, 1.0f, 0.42f) : new Color(0.4f, 0.8f, 1.0f, 0.25f);
            Vector3 origin = player.GetCenterPoint() + Vector3.up * lineChestOffset.Value;
            int ambientCount = 0;
            foreach (Transform anchor in anchors)
            {
                if (anchor == null || anchor == selectedAnchor || ambientCount >= maximumVisibleLines.Value)
                {
                    continue;
                }
                LineRenderer line = EnsureAmbientLine(ambientCount++);
                line.startColor = flaring ? new Color(0.3f, 0.72f, 1.0f, 0.28f) : new Color(0.2f, 0.65f, 1.0f, 0.16f);
                line.endColor = flaring ? new Color(0.5f, 0.88f, 1.0f, 0.09f) : new Color(0.4f, 0.8f, 1.0f, 0.04f);
                line.enabled = true;
                line.SetPosition(0, origin);
                line.SetPosition(1, anchor.position);
            }
            for (int index = ambientCount; index < ambientLines.Count; index++)
            {
                ambientLines[index].enabled = false;
            }
            if (selectedAnchor == null)
            {
                anchorLine.enabled = false;
                return;
            }
            anchorLine.enabled = true;
            anchorLine.SetPosition(0, origin);
            anchorLine.SetPosition(1, selectedAnchor.position);
        }

        /// <summary>
        /// Created once and kept across scene loads with DontDestroyOnLoad. Only OnDestroy removes
        /// it.
        /// </summary>
        private void EnsureAnchorLine()
        {
            if (anchorLine != null)
            {
                return;
            }
            GameObject lineObject = new GameObject("MetalboundAnchorLine");
            UnityEngine.Object.DontDestroyOnLoad(lineObject);
            anchorLine = lineObject.AddComponent<LineRenderer>();
            anchorLine.positionCount = 2;
            anchorLine.startWidth = 0.025f;
            anchorLine.endWidth = 0.01f;
            anchorLine.startColor = new Color(0.2f, 0.65f, 1.0f, 0.9f);
            anchorLine.endColor = new Color(0.4f, 0.8f, 1.0f, 0.25f);
            lineMaterial = new Material(Shader.Find("Sprites/Default"));
            anchorLine.sharedMaterial = lineMaterial;
            anchorLine.enabled = false;
        }

        /// <summary>
        /// EnsureAnchorLine runs first so lineMaterial exists before new pooled lines share it. The
        /// pool grows until the index exists.
        /// </summary>
        private LineRenderer EnsureAmbientLine(int index)
        {
            EnsureAnchorLine();
            while (ambientLines.Count <= index)
            {
                GameObject lineObject = new GameObject("MetalboundAmbientLine");
                UnityEngine.Object.DontDestroyOnLoad(lineObject);
                LineRenderer line = lineObject.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.startWidth = 0.008f;
                line.endWidth = 0.004f;
                line.startColor = new Color(0.2f, 0.65f, 1.0f, 0.16f);
                line.endColor = new Color(0.4f, 0.8f, 1.0f, 0.04f);
                line.sharedMaterial = lineMaterial;
                line.enabled = false;
                ambientLines.Add(line);
            }
            return ambientLines[index];
        }

        /// <summary>
        /// Disables lines without destroying them, so the next frame reuses the same objects.
        /// </summary>
        private void HideAnchorLine()
        {
            if (anchorLine != null)
            {
                anchorLine.enabled = false;
            }
            foreach (LineRenderer line in ambientLines)
            {
                if (line != null)
                {
                    line.enabled = false;
                }
            }
        }

        /// <summary>
        /// Push moves the player away from the anchor and Pull toward it. If the anchor is loose
        /// coin or nail ammunition, the ammunition moves instead and the player gets no force.
        /// Otherwise an acceleration-mode force, which ignores mass, is applied: 28 m/s², or 44.8
        /// while flaring at 1.6.
        /// </summary>
        private void ApplyForce(Player player, Transform anchor, bool push)
        {
            Rigidbody? body = player.GetComponent<Rigidbody>();
            if (body == null)
            {
                return;
            }
            Vector3 direction = (player.GetCenterPoint() - anchor.position).normalized;
            if (!push)
            {
                direction = -direction;
            }
            if (TryMoveLooseAmmunition(player, anchor, push))
            {
                return;
            }
            float power = IsFlaring() ? flarePowerMultiplier.Value : 1f;
            body.AddForce(direction * acceleration.Value * power, ForceMode.Acceleration);
            // An upward component above 0.15 records the time, which opens the controlled-descent
            // grace window.
            if (direction.y > 0.15f)
            {
                lastUpwardAssistTime = Time.time;
            }
            // Caps the total speed, falling included, at the configured maximum.
            if (body.linearVelocity.magnitude > maximumSpeed.Value)
            {
                body.linearVelocity = body.linearVelocity.normalized * maximumSpeed.Value;
            }
            EmitMovementWind(player, body, direction);
        }

        /// <summary>
        /// speedAmount maps speed from 1.5 m/s up to the maximum onto 0 to 1 and drives the count,
        /// size, speed and opacity of the streaks. Streaks fly opposite to the movement, plus 15%
        /// of the body velocity. Example: intensity 1 at speedAmount 0.4 gives 1 + 5 × 0.4 = 3
        /// streaks, and the clamp keeps every frame between 1 and 12.
        /// </summary>
        private void EmitMovementWind(Player player, Rigidbody body, Vector3 forceDirection)
        {
            if (windEffectEnabled == null || !windEffectEnabled.Value)
            {
                return;
            }
            EnsureWindEffect();

            float speed = body.linearVelocity.magnitude;
            float speedAmount = Mathf.InverseLerp(1.5f, maximumSpeed.Value, speed);
            Vector3 direction = speed > 1.5f ? body.linearVelocity.normalized : forceDirection.normalized;
            Vector3 origin = player.GetCenterPoint() + Vector3.up * lineChestOffset.Value;
            int streaks = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(1f, 6f, speedAmount) * windEffectIntensity.Value), 1, 12);
            float sideSpeed = Mathf.Lerp(5f, 18f, speedAmount);
            float startSize = Mathf.Lerp(0.018f, 0.035f, speedAmount);
            float endSize = Mathf.Lerp(0.035f, 0.075f, speedAmount);
            float minimumOpacity = Mathf.Lerp(0.1f, 0.24f, speedAmount);
            float maximumOpacity = Mathf.Lerp(0.22f, 0.55f, speedAmount);
            for (int streak = 0; streak < streaks; streak++)
            {
                ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams
                {
                    position = origin + UnityEngine.Random.insideUnitSphere * 0.32f,
                    velocity = -direction * UnityEngine.Random.Range(sideSpeed * 0.8f, sideSpeed * 1.2f) + body.linearVelocity * 0.15f,
                    startLifetime = UnityEngine.Random.Range(Mathf.Lerp(0.12f, 0.22f, speedAmount), Mathf.Lerp(0.2f, 0.38f, speedAmount)),
                    startSize = UnityEngine.Random.Range(startSize, endSize),
                    startColor = new Color(0.72f, 0.9f, 1.0f, UnityEngine.Random.Range(minimumOpacity, maximumOpacity))
                };
                windParticles.Emit(emitParams, 1);
            }
        }

        /// <summary>
        /// The particle system emits only through manual Emit calls: looping, emission and shape
        /// are all off. World simulation space leaves streaks behind as the player moves, and the
        /// stretch renderer draws them along their velocity. Play is called once so emitted
        /// particles simulate.
        /// </summary>
        private void EnsureWindEffect()
        {
            if (windParticles != null)
            {
                return;
            }
            GameObject effectObject = new GameObject("MetalboundMovementWind");
            UnityEngine.Object.DontDestroyOnLoad(effectObject);
            windParticles = effectObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = windParticles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 180;
            main.startSpeed = 0f;
            main.startLifetime = 0.25f;
            main.startSize = 0.04f;
            ParticleSystem.EmissionModule emission = windParticles.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = windParticles.shape;
            shape.enabled = false;
            ParticleSystemRenderer renderer = effectObject.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 4f;
            renderer.velocityScale = 0.12f;
            windMaterial = new Material(Shader.Find("Sprites/Default"));
            renderer.sharedMaterial = windMaterial;
            windParticles.Play();
        }

        /// <summary>
        /// Moves an anchor instead of the player only when it is coin or nail ammunition, has not
        /// settled, has a non-kinematic body, and nothing braces it in the force direction. Push
        /// sends it away from the player and Pull toward the player. Network ownership is claimed
        /// before its velocity is set.
        /// </summary>
        private bool TryMoveLooseAmmunition(Player player, Transform anchor, bool push)
        {
            ItemDrop? ammunition = anchor.GetComponent<ItemDrop>();
            if (ammunition == null || !IsCoinshotAmmunitionPrefab(ammunition.name))
            {
                return false;
            }
            DownwardAnchorSettler? settler = anchor.GetComponentInChildren<DownwardAnchorSettler>();
            if (settler != null && settler.IsSettled)
            {
                return false;
            }
            Rigidbody? body = anchor.GetComponent<Rigidbody>();
            if (body == null)
            {
                body = anchor.GetComponentInChildren<Rigidbody>();
            }
            if (body == null || body.isKinematic)
            {
                return false;
            }
            Vector3 direction = (anchor.position - player.GetCenterPoint()).normalized;
            if (!push)
            {
                direction = -direction;
            }
            if (IsAmmunitionBraced(anchor, direction))
            {
                return false;
            }
            ZNetView? view = anchor.GetComponent<ZNetView>();
            if (view == null)
            {
                view = anchor.GetComponentInChildren<ZNetView>();
            }
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
            body.WakeUp();
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.linearVelocity = direction * looseCoinFlightSpeed.Value;
            return true;
        }

        /// <summary>
        /// Lowercased substring test, so spawned names with suffixes still match.
        /// </summary>
        private static bool IsCoinshotAmmunitionPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }
            string normalized = prefabName.ToLowerInvariant();
            return normalized.Contains("coin") || normalized.Contains("bronzenails") || normalized.Contains("ironnails");
        }

        /// <summary>
        /// Sphere-casts from the collider centre along the force direction over the brace distance.
        /// The radius is a quarter of the bounds extent, clamped to 0.03–0.12. Example: an extent
        /// of 0.2 gives 0.05. Any hit that is not part of the ammunition and not a character counts
        /// as a brace, and the player is then pushed instead.
        /// </summary>
        private bool IsAmmunitionBraced(Transform ammunition, Vector3 forceDirection)
        {
            Collider? collider = ammunition.GetComponent<Collider>();
            Vector3 trackedPosition = collider != null ? collider.bounds.center : ammunition.position;
            float probeRadius = collider != null ? Mathf.Clamp(collider.bounds.extents.magnitude * 0.25f, 0.03f, 0.12f) : 0.05f;
            RaycastHit[] hits = Physics.SphereCastAll(trackedPosition, probeRadius, forceDirection, coinBraceDistance.Value, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(ammunition) || hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Within the grace window after an upward assist, while falling no faster than the safe
        /// speed, resets the recorded peak height to the current height every frame. Fall distance
        /// is then measured from here. Example: 0.3 s after an upward Push and falling at 6 m/s,
        /// the fall starts over; at 9 m/s it does not.
        /// </summary>
        private void UpdateControlledDescent(Player player)
        {
            if (MaxAirAltitudeField == null || Time.time - lastUpwardAssistTime > fallProtectionGrace.Value)
            {
                return;
            }
            Rigidbody? body = player.GetComponent<Rigidbody>();
            if (body == null || body.linearVelocity.y < -safeDescentSpeed.Value)
            {
                return;
            }
            MaxAirAltitudeField.SetValue(player, player.transform.position.y);
        }

        /// <summary>
        /// Expired requests and armed reductions are cleared first. Space with the mode key held
        /// queues a roll only while descending faster than 0.5 m/s and more than 0.5 m below the
        /// recorded peak. The request lasts for the input buffer, and each frame probes for ground;
        /// the ground-contact patch can also fire it.
        /// </summary>
        private void UpdateLandingRoll(Player player)
        {
            if (landingRollArmed && Time.time > landingRollExpiresAt)
            {
                landingRollArmed = false;
            }
            if (landingRollRequested && Time.time > landingRollRequestExpiresAt)
            {
                landingRollRequested = false;
            }
            if (MaxAirAltitudeField == null || DodgeMethod == null || allomancerType == AllomancerType.Unawakened)
            {
                return;
            }
            if (IsShortcutHeld(modeKey.Value) && Input.GetKeyDown(KeyCode.Space))
            {
                Rigidbody? body = player.GetComponent<Rigidbody>();
                bool descending = body != null && body.linearVelocity.y < -0.5f;
                bool airborne = ((float)MaxAirAltitudeField.GetValue(player) - player.transform.position.y) > 0.5f;
                if (descending && airborne)
                {
                    landingRollRequested = true;
                    landingRollRequestExpiresAt = Time.time + landingRollInputBuffer.Value;
                }
            }
            if (landingRollRequested && IsGroundWithinLandingRollWindow(player))
            {
                ActivateBufferedLandingRoll(player);
            }
        }

        /// <summary>
        /// The fall distance is taken before the dodge. The dodge direction is the flattened move
        /// input, or camera forward, or player forward if there is no input. The computed reduction
        /// stays armed for 0.9 s, waiting for the fall-damage hit.
        /// </summary>
        private void ActivateBufferedLandingRoll(Player player)
        {
            if (!landingRollRequested || Time.time > landingRollRequestExpiresAt || DodgeMethod == null)
            {
                return;
            }
            float fallDistance = (float)MaxAirAltitudeField.GetValue(player) - player.transform.position.y;
            Vector3 direction = player.GetMoveDir();
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
            {
                Camera? camera = Camera.main;
                direction = camera != null ? camera.transform.forward : player.transform.forward;
                direction.y = 0f;
            }
            direction.Normalize();
            DodgeMethod.Invoke(player, new object[] { direction });
            landingRollRequested = false;
            landingRollArmed = true;
            armedLandingRollReduction = CalculateLandingRollReduction(fallDistance);
            landingRollExpiresAt = Time.time + 0.9f;
        }

        /// <summary>
        /// Falls up to the full-tier height get the base reduction. Each started step beyond it
        /// loses one tier, with a floor at the minimum. Defaults: 12 m gives 0.4, 17 m gives
        /// ceil(7/6) = 2 tiers for 0.3, and 30 m gives 4 tiers, clamped to 0.3.
        /// </summary>
        private float CalculateLandingRollReduction(float fallDistance)
        {
            float extraDistance = Mathf.Max(0f, fallDistance - landingRollFullReductionHeight.Value);
            int lostTiers = extraDistance <= 0f ? 0 : Mathf.CeilToInt(extraDistance / landingRollStepDistance.Value);
            return Mathf.Clamp(landingRollBaseReduction.Value - lostTiers * landingRollStepReduction.Value, landingRollMinimumReduction.Value, 1f);
        }

        /// <summary>
        /// Five downward sphere casts, from the centre and from four points 0.28 m out, start 0.25
        /// m above the feet. The extra 0.25 m of length makes up for the raised start. Any hit
        /// outside the player's own hierarchy counts as ground.
        /// </summary>
        private bool IsGroundWithinLandingRollWindow(Player player)
        {
            Vector3 start = player.transform.position + Vector3.up * 0.25f;
            Vector3 right = player.transform.right * 0.28f;
            Vector3 forward = player.transform.forward * 0.28f;
            foreach (Vector3 offset in new Vector3[] { Vector3.zero, right, -right, forward, -forward })
            {
                foreach (RaycastHit hit in Physics.SphereCastAll(start + offset, 0.18f, Vector3.down, landingRollGroundWindow.Value + 0.25f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider != null && !hit.collider.transform.IsChildOf(player.transform))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Applies only to a positive fall-damage hit on the local player while armed. Then all
        /// roll state is reset, so one roll reduces one landing.
        /// </summary>
        private void ApplyLandingRollDamageReduction(Character victim, HitData hit)
        {
            if (!landingRollArmed || Time.time > landingRollExpiresAt || victim != Player.m_localPlayer || hit.m_hitType != HitData.HitType.Fall || hit.m_damage.m_damage <= 0f)
            {
                return;
            }
            hit.m_damage.m_damage *= 1f - armedLandingRollReduction;
            landingRollArmed = false;
            landingRollRequested = false;
            landingRollExpiresAt = float.NegativeInfinity;
            armedLandingRollReduction = 0f;
        }

        /// <summary>
        /// IMGUI can call this several times a frame, so it only draws from state set in Update.
        /// The wheel and indicators ignore the bar setting. Bars stack upward from 118 px above the
        /// bottom edge in the order Copper, Tin, Pewter, Steel, Iron, and each shows only for an
        /// accessible metal that is burning or while the wheel is open.
        /// </summary>
        private void OnGUI()
        {
            DrawMetalWheel();
            DrawBurningMetalIndicators();
            DrawTinAwarenessIndicators();
            if (showReserveBar == null || !showReserveBar.Value || reserveOwner == null || Player.m_localPlayer != reserveOwner)
            {
                return;
            }
            float left = (Screen.width - 260f) * 0.5f;
            float y = Screen.height - 118f;
            bool wheelOpen = IsMetalWheelOpen();
            if (HasMetalAccess(MetalType.Copper) && (wheelOpen || copperBurning))
            {
                DrawReserveBar(new Rect(left, y, 260f, 16f), "COPPER", copperReserve, new Color(0.82f, 0.42f, 0.18f, 0.95f));
                y -= 20f;
            }
            if (HasMetalAccess(MetalType.Tin) && (wheelOpen || tinBurning))
            {
                DrawReserveBar(new Rect(left, y, 260f, 16f), "TIN", tinReserve, new Color(0.72f, 0.88f, 0.98f, 0.95f));
                y -= 20f;
            }
            if (HasMetalAccess(MetalType.Pewter) && (wheelOpen || pewterBurning))
            {
                DrawReserveBar(new Rect(left, y, 260f, 16f), "PEWTER", pewterReserve, new Color(0.72f, 0.65f, 0.95f, 0.95f));
                y -= 20f;
            }
            if (HasMetalAccess(MetalType.Steel) && (wheelOpen || steelBurning))
            {
                DrawReserveBar(new Rect(left, y, 260f, 16f), "STEEL", steelReserve, new Color(0.25f, 0.78f, 1.0f, 0.95f));
                y -= 20f;
            }
            if (HasMetalAccess(MetalType.Iron) && (wheelOpen || ironBurning))
            {
                DrawReserveBar(new Rect(left, y, 260f, 16f), "IRON", ironReserve, new Color(0.25f, 0.55f, 1.0f, 0.95f));
            }
        }

        /// <summary>
        /// The fill turns red at or below 20% (24 of 120). The label rounds the reserve up, so 0.3
        /// shows as 1 and an empty bar reads 0 only at exactly zero.
        /// </summary>
        private void DrawReserveBar(Rect background, string name, float reserve, Color fillColor)
        {
            float ratio = maximumReserve.Value <= 0f ? 0f : Mathf.Clamp01(reserve / maximumReserve.Value);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.02f, 0.03f, 0.04f, 0.85f);
            GUI.DrawTexture(background, Texture2D.whiteTexture);
            GUI.color = ratio <= 0.2f ? new Color(0.9f, 0.25f, 0.15f, 0.95f) : fillColor;
            GUI.DrawTexture(new Rect(background.x + 2f, background.y + 2f, (background.width - 4f) * ratio, background.height - 4f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUIStyle style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            style.normal.textColor = Color.white;
            GUI.Label(background, name + "  " + Mathf.CeilToInt(reserve).ToString() + " / " + Mathf.RoundToInt(maximumReserve.Value).ToString(), style);
            GUI.color = oldColor;
        }

        /// <summary>
        /// A 410 px translucent disc behind the boxes. It uses the same rectangles and selector
        /// offset as UpdateMetalWheel, so the highlighted box is the one a click will hit.
        /// </summary>
        private void DrawMetalWheel()
        {
            if (metalWheelKey == null || !IsShortcutHeld(metalWheelKey.Value))
            {
                return;
            }
            EnsureMetalWheelTexture();
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Rect wheel = new Rect(center.x - 205f, center.y - 205f, 410f, 410f);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.015f, 0.025f, 0.04f, 0.88f);
            GUI.DrawTexture(wheel, metalWheelTexture);

            GetMetalWheelOptionRects(out Rect ironRect, out Rect steelRect, out Rect pewterRect, out Rect tinRect, out Rect copperRect);
            GetAmmoWheelOptionRects(out Rect coinRect, out Rect bronzeNailRect, out Rect ironNailRect);
            Vector2 cursor = center + metalWheelSelector;
            DrawTetheredSelector(center, cursor);
            DrawMetalWheelOption(ironRect, "IRON", ironBurning, ironRect.Contains(cursor), HasMetalAccess(MetalType.Iron));
            DrawMetalWheelOption(steelRect, "STEEL", steelBurning, steelRect.Contains(cursor), HasMetalAccess(MetalType.Steel));
            DrawMetalWheelOption(pewterRect, "PEWTER", pewterBurning, pewterRect.Contains(cursor), HasMetalAccess(MetalType.Pewter));
            DrawMetalWheelOption(tinRect, "TIN", tinBurning, tinRect.Contains(cursor), HasMetalAccess(MetalType.Tin));
            DrawMetalWheelOption(copperRect, "COPPER", copperBurning, copperRect.Contains(cursor), HasMetalAccess(MetalType.Copper));
            DrawAmmoWheelOption(coinRect, "COIN", selectedCoinshotAmmo == CoinshotAmmoType.Coin, coinRect.Contains(cursor));
            DrawAmmoWheelOption(bronzeNailRect, "BRONZE\nNAIL", selectedCoinshotAmmo == CoinshotAmmoType.BronzeNail, bronzeNailRect.Contains(cursor));
            DrawAmmoWheelOption(ironNailRect, "IRON\nNAIL", selectedCoinshotAmmo == CoinshotAmmoType.IronNail, ironNailRect.Contains(cursor));
            GUIStyle helpStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
            helpStyle.normal.textColor = new Color(0.75f, 0.85f, 0.95f, 1f);
            GUI.color = Color.white;
            GUI.Label(new Rect(center.x - 200f, center.y + 202f, 400f, 42f), "Left-click: toggle metal or select ammo\nRight-click a metal: consume its vial", helpStyle);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Rotates the GUI matrix about the centre to draw a 3 px tether out to the cursor, then
        /// restores the matrix before drawing the square cursor. It clamps to 184 px again, so the
        /// drawing stays inside the wheel whatever offset it receives.
        /// </summary>
        private static void DrawTetheredSelector(Vector2 center, Vector2 mouse)
        {
            Vector2 requestedOffset = mouse - center;
            Vector2 cursor = center + Vector2.ClampMagnitude(requestedOffset, 184f);
            float length = Vector2.Distance(center, cursor);
            float angle = Mathf.Atan2(cursor.y - center.y, cursor.x - center.x) * Mathf.Rad2Deg;
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            GUIUtility.RotateAroundPivot(angle, center);
            GUI.color = new Color(0.3f, 0.75f, 1.0f, 0.8f);
            GUI.DrawTexture(new Rect(center.x, center.y - 1.5f, length, 3f), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix;
            GUI.color = new Color(0.45f, 0.85f, 1.0f, 1f);
            GUI.DrawTexture(new Rect(cursor.x - 8f, cursor.y - 8f, 16f, 16f), Texture2D.whiteTexture);
            GUI.color = new Color(0.02f, 0.05f, 0.08f, 1f);
            GUI.DrawTexture(new Rect(cursor.x - 4f, cursor.y - 4f, 8f, 8f), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }

        /// <summary>
        /// The fill colour shows locked first, then burning, then off. A hovered box gets a 4 px
        /// light frame.
        /// </summary>
        private static void DrawMetalWheelOption(Rect rect, string metalName, bool burning, bool selected, bool unlocked)
        {
            Color oldColor = GUI.color;
            if (selected)
            {
                GUI.color = new Color(0.55f, 0.9f, 1f, 1f);
                GUI.DrawTexture(new Rect(rect.x - 4f, rect.y - 4f, rect.width + 8f, rect.height + 8f), Texture2D.whiteTexture);
            }
            GUI.color = !unlocked ? new Color(0.015f, 0.018f, 0.025f, 0.96f) : burning ? new Color(0.12f, 0.62f, 1f, 0.98f) : new Color(0.025f, 0.035f, 0.05f, 0.92f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUIStyle style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 16 };
            style.normal.textColor = Color.white;
            GUI.color = Color.white;
            GUI.Label(rect, metalName + "\n" + (unlocked ? (burning ? "BURNING" : "OFF") : "LOCKED"), style);
            GUI.color = oldColor;
        }

        private static void DrawAmmoWheelOption(Rect rect, string ammoName, bool active, bool hovered)
        {
            Color oldColor = GUI.color;
            if (hovered)
            {
                GUI.color = new Color(0.55f, 0.9f, 1f, 1f);
                GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), Texture2D.whiteTexture);
            }
            GUI.color = active ? new Color(0.7f, 0.42f, 0.12f, 0.98f) : new Color(0.035f, 0.04f, 0.055f, 0.94f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUIStyle style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 12 };
            style.normal.textColor = Color.white;
            GUI.color = Color.white;
            GUI.Label(rect, ammoName + (active ? "\nSELECTED" : string.Empty), style);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Shown while the mode key or wheel key is held, or while flaring. It lists all five flags
        /// even for metals the current type cannot use.
        /// </summary>
        private void DrawBurningMetalIndicators()
        {
            if (modeKey == null || metalWheelKey == null || (!IsShortcutHeld(modeKey.Value) && !IsShortcutHeld(metalWheelKey.Value) && !IsFlaring()))
            {
                return;
            }
            GUIStyle style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 12 };
            style.normal.textColor = new Color(0.55f, 0.82f, 1.0f, 1f);
            GUI.Label(new Rect((Screen.width - 860f) * 0.5f, Screen.height - 94f, 860f, 22f), (IsFlaring() ? "FLARING     " : string.Empty) + GetAllomancerTitle(allomancerType) + "     IRON " + (ironBurning ? "ON" : "OFF") + "     STEEL " + (steelBurning ? "ON" : "OFF") + "     PEWTER " + (pewterBurning ? "ON" : "OFF") + "     TIN " + (tinBurning ? "ON" : "OFF") + "     COPPER " + (copperBurning ? "ON" : "OFF") + "     AMMO " + GetCoinshotAmmoDisplayName(selectedCoinshotAmmo).ToUpperInvariant(), style);
        }

        /// <summary>
        /// Reads the lists filled during Update. The null checks skip objects destroyed since then.
        /// </summary>
        private void DrawTinAwarenessIndicators()
        {
            if (!tinBurning || Camera.main == null)
            {
                return;
            }
            foreach (Character enemy in sensedTinEnemies)
            {
                if (enemy != null)
                {
                    DrawTinEnemyGlow(enemy.GetCenterPoint());
                }
            }
            foreach (Transform projectile in sensedIncomingProjectiles)
            {
                if (projectile != null)
                {
                    DrawTinDirectionMarker(projectile.position, true, false);
                }
            }
        }

        /// <summary>
        /// Inside the view the glow sits on the enemy, with y flipped for GUI coordinates. Outside
        /// it, the direction in camera space is flipped when behind and pushed to the nearest
        /// screen edge minus a 38 px margin. Size runs from 68 px close to 34 px at the edge of
        /// range, times a pulse of 0.44–1 and the glow scale. Example: half range, peak pulse and
        /// scale 1.6 give about 81.6 px.
        /// </summary>
        private void DrawTinEnemyGlow(Vector3 worldPosition)
        {
            Camera? camera = Camera.main;
            Player? player = Player.m_localPlayer;
            if (camera == null || player == null)
            {
                return;
            }
            EnsureTinSenseGlowTexture();
            Vector3 viewport = camera.WorldToViewportPoint(worldPosition);
            bool onScreen = viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
            Vector2 screenPosition;
            if (onScreen)
            {
                screenPosition = new Vector2(viewport.x * Screen.width, (1f - viewport.y) * Screen.height);
            }
            else
            {
                Vector3 local = camera.transform.InverseTransformPoint(worldPosition);
                Vector2 direction = new Vector2(local.x, -local.y);
                if (local.z < 0f)
                {
                    direction = -direction;
                }
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = Vector2.up;
                }
                direction.Normalize();
                Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                float horizontalDistance = (Screen.width * 0.5f - 38f) / Mathf.Max(Mathf.Abs(direction.x), 0.001f);
                float verticalDistance = (Screen.height * 0.5f - 38f) / Mathf.Max(Mathf.Abs(direction.y), 0.001f);
                screenPosition = center + direction * Mathf.Min(horizontalDistance, verticalDistance);
            }

            float distance = Vector3.Distance(player.GetCenterPoint(), worldPosition);
            float normalizedDistance = Mathf.Clamp01(distance / (tinEnemySenseRange.Value * GetTinSenseMultiplier()));
            float pulse = 0.72f + 0.28f * Mathf.Sin(Time.unscaledTime * 4f);
            float size = Mathf.Lerp(68f, 34f, normalizedDistance) * pulse * tinEnemyGlowScale.Value;
            Color oldColor = GUI.color;
            GUI.color = new Color(1f, 0.72f, 0.18f, Mathf.Lerp(0.72f, 0.38f, normalizedDistance));
            GUI.DrawTexture(new Rect(screenPosition.x - size * 0.5f, screenPosition.y - size * 0.5f, size, size), tinSenseGlowTexture);
            GUI.color = new Color(1f, 0.9f, 0.45f, 0.95f);
            float coreSize = (onScreen ? 12f : 16f) * tinEnemyGlowScale.Value;
            GUI.DrawTexture(new Rect(screenPosition.x - coreSize * 0.5f, screenPosition.y - coreSize * 0.5f, coreSize, coreSize), tinSenseGlowTexture);
            GUI.color = oldColor;
        }
        /// <summary>
        /// Builds once a 64 px radial falloff with alpha (1 − d)², where d is distance ÷ 32.
        /// Example: 16 px from the centre gives 0.25. Apply(false, true) uploads it and drops the
        /// CPU copy.
        /// </summary>
        private void EnsureTinSenseGlowTexture()
        {
            if (tinSenseGlowTexture != null)
            {
                return;
            }

            tinSenseGlowTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tinSenseGlowTexture.name = "MetalboundTinSenseGlow";
            tinSenseGlowTexture.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[64 * 64];
            Vector2 center = new Vector2(31.5f, 31.5f);
            float maximumDistance = 32f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center) / maximumDistance;
                    float alpha = Mathf.Pow(Mathf.Clamp01(1f - distance), 2f);
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            tinSenseGlowTexture.SetPixels(pixels);
            tinSenseGlowTexture.Apply(false, true);
        }

        /// <summary>
        /// Places a 45° rotated square, drawn as a diamond, on the screen edge in the projectile's
        /// direction with a 34 px margin. Example: at 1920 × 1080 with direction (1, 0), the
        /// horizontal limit is 926 against about 506,000 vertically, so the marker sits at x 1886.
        /// Urgent markers pulse red with alpha 0.3–1.
        /// </summary>
        private static void DrawTinDirectionMarker(Vector3 worldPosition, bool urgent, bool offscreenOnly)
        {
            Camera? camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            Vector3 viewport = camera.WorldToViewportPoint(worldPosition);
            bool onScreen = viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
            if (offscreenOnly && onScreen)
            {
                return;
            }
            Vector3 local = camera.transform.InverseTransformPoint(worldPosition);
            Vector2 direction = new Vector2(local.x, -local.y);
            if (local.z < 0f)
            {
                direction = -direction;
            }
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = Vector2.up;
            }
            direction.Normalize();
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float horizontalDistance = (Screen.width * 0.5f - 34f) / Mathf.Max(Mathf.Abs(direction.x), 0.001f);
            float verticalDistance = (Screen.height * 0.5f - 34f) / Mathf.Max(Mathf.Abs(direction.y), 0.001f);
            Vector2 markerPosition = center + direction * Mathf.Min(horizontalDistance, verticalDistance);
            float size = urgent ? 20f : 14f;
            float alpha = urgent ? 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 10f) : 1f;
            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(45f, markerPosition);
            GUI.color = urgent ? new Color(1f, 0.18f, 0.08f, alpha) : new Color(1f, 0.78f, 0.24f, 0.9f);
            GUI.DrawTexture(new Rect(markerPosition.x - size * 0.5f, markerPosition.y - size * 0.5f, size, size), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }

        /// <summary>
        /// Alpha is 1 inside about 63 px and fades to 0 over one pixel, which gives the disc a soft
        /// edge when scaled to 410 px.
        /// </summary>
        private void EnsureMetalWheelTexture()
        {
            if (metalWheelTexture != null)
            {
                return;
            }
            metalWheelTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            metalWheelTexture.name = "MetalboundMetalWheel";
            metalWheelTexture.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[128 * 128];
            Vector2 center = new Vector2(63.5f, 63.5f);
            float radius = 64f;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    float alpha = Mathf.Clamp01(radius - distance);
                    pixels[y * 128 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            metalWheelTexture.SetPixels(pixels);
            metalWheelTexture.Apply(false, true);
        }

        /// <summary>
        /// Saves before Instance is cleared and the patches are removed, then destroys every
        /// object, material, texture and status-effect copy this class created.
        /// </summary>
        private void OnDestroy()
        {
            CloseMetalWheelIfNeeded();
            RemoveTinEffects(Player.m_localPlayer);
            PersistReserve();
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMetalItems;
            harmony?.UnpatchSelf();
            Instance = null;
            if (anchorLine != null)
            {
                UnityEngine.Object.Destroy(anchorLine.gameObject);
            }
            foreach (LineRenderer line in ambientLines)
            {
                if (line != null)
                {
                    UnityEngine.Object.Destroy(line.gameObject);
                }
            }
            if (lineMaterial != null)
            {
                UnityEngine.Object.Destroy(lineMaterial);
            }
            if (windParticles != null)
            {
                UnityEngine.Object.Destroy(windParticles.gameObject);
            }
            if (windMaterial != null)
            {
                UnityEngine.Object.Destroy(windMaterial);
            }
            if (metalWheelTexture != null)
            {
                UnityEngine.Object.Destroy(metalWheelTexture);
            }
            if (tinSenseGlowTexture != null)
            {
                UnityEngine.Object.Destroy(tinSenseGlowTexture);
            }

            if (tinFinderEffect != null)
            {
                UnityEngine.Object.Destroy(tinFinderEffect);
            }
        }

        /// <summary>
        /// Scales only blunt, slash, pierce, chop and pickaxe, leaving the other damage types and
        /// the generic m_damage unchanged.
        /// </summary>
        private static void ScalePhysicalDamage(HitData hit, float multiplier)
        {
            hit.m_damage.m_blunt *= multiplier;
            hit.m_damage.m_slash *= multiplier;
            hit.m_damage.m_pierce *= multiplier;
            hit.m_damage.m_chop *= multiplier;
            hit.m_damage.m_pickaxe *= multiplier;
        }

        /// <summary>
        /// ToString of these values appears in player messages, so renaming a member changes that
        /// text. Combined stands only for the tincture that refills all five.
        /// </summary>
        private enum MetalType : int
        {
            Iron = 0,
            Steel = 1,
            Pewter = 2,
            Tin = 3,
            Copper = 4,
            Combined = 5
        }
    }
}

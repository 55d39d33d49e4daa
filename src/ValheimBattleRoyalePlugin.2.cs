/*
 * Runs a server-authoritative battle-royale match. The server keeps the zone in ZoneState and
 * moves it through countdown, waiting and shrinking in FixedUpdate. On each damage tick it sends a
 * zone-damage RPC to every ready peer whose character lies outside the effective circle. Clients
 * learn the state from versioned snapshots stamped with a session id, match id, revision and
 * serial, acknowledge them, and accept damage only when those stamps still match. Update drives
 * config hot reload, network upkeep, forced PvP, damage, the fire visual and a TextMeshPro HUD
 * placed under the minimap. OnDestroy undoes all of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimBattleRoyale
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public sealed class ValheimBattleRoyalePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so UnpatchSelf in OnDestroy removes only the
        /// patches applied under this id.
        /// </summary>
        public const string GUID = "com.obdeza.ValheimBattleRoyale";
        public const string NAME = "Valheim Battle Royale";
        public const string VERSION = "1.1.0";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Static helpers such as ServerTime and
        /// HandleCommand read it, and some of them check it for null first.
        /// </summary>
        internal static ValheimBattleRoyalePlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Bound in BindConfig and re-read after a hot reload. Numeric entries are not validated at
        /// bind time; each place that reads one passes it through SafeNumber with its own fallback
        /// and range.
        /// </summary>
        internal ConfigEntry<KeyboardShortcut> StartHotkey, PlaceZoneHotkey, CancelZoneHotkey;
        internal ConfigEntry<float> StartCountdown, InitialRadius, NextRadiusMultiplier, MinimumRadius, WaitBeforeShrink, ShrinkDuration, OutsideDamage, DamageInterval;
        internal ConfigEntry<bool> RequireNextInsideCurrent, ShowHud;
        /// <summary>
        /// Gates only the info-level output of Diagnose; warnings are logged even when this is
        /// false.
        /// </summary>
        private ConfigEntry<bool> DiagnosticLogging;
        private ConfigEntry<float> DiagnosticInterval;
        private Harmony _harmony;
        /// <summary>
        /// FileSystemWatcher raises its events on a worker thread, so its handlers only set
        /// _reloadPending and Update performs the actual reload on the main thread.
        /// </summary>
        private FileSystemWatcher _watcher;
        private int _reloadPending;
        /// <summary>
        /// -1 means no reload is scheduled; any other value is the LocalClock time at which Update
        /// reloads the config.
        /// </summary>
        private double _reloadAt = -1;
        /// <summary>
        /// _clockAtReceipt and _serverClockAtReceipt form the pair that ServerTime extrapolates
        /// from on a client. The other fields are next-allowed LocalClock or ServerTime moments for
        /// periodic work.
        /// </summary>
        private double _nextServerDamageAt, _nextVisualAt, _nextSyncAt, _nextSnapshotAt, _lastStateAt, _clockAtReceipt, _serverClockAtReceipt, _nextHudAttempt, _nextFontProbe;
        /// <summary>
        /// Both maps take a throttle key to the earliest LocalClock time the key may pass Allow
        /// again. Keys ending in "-" plus a peer uid are purged when that peer leaves.
        /// </summary>
        private readonly Dictionary<string, double> _logTimes = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _rpcTimes = new Dictionary<string, double>();

        /// <summary>
        /// Uses real time rather than scaled game time, so pausing or slowing time does not stall
        /// the throttles, timers and server-clock extrapolation built on it.
        /// </summary>
        private static double LocalClock() => Time.realtimeSinceStartupAsDouble;
        /// <summary>
        /// Clamped to 5..300 seconds with 30 as the fallback: NaN gives 30, 2 gives 5, 1000 gives
        /// 300.
        /// </summary>
        private double DiagnosticSeconds => SafeNumber(DiagnosticInterval.Value, 30, 5, 300);
        /// <summary>
        /// Warnings always reach the throttle, while info messages are dropped when diagnostics are
        /// off. Without an explicit interval, warnings repeat at most every 10 s and info every
        /// DiagnosticSeconds. An interval of 0 lets every call through, because Allow stores now
        /// and the next call is not earlier than that. The prefix tags each line with whether this
        /// process is offline, a server or a client.
        /// </summary>
        internal void Diagnose(string key, string message, bool warning = false, double interval = -1)
        {
            if (!warning && !DiagnosticLogging.Value) return;
            if (interval < 0) interval = warning ? 10 : DiagnosticSeconds;
            if (!Allow(_logTimes, key, interval)) return;
            string role = ZNet.instance == null ? "offline" : ZNet.instance.IsServer() ? "server" : "client";
            string text = "[BR110 " + role + "] " + message;
            if (warning) Log.LogWarning(text); else Log.LogInfo(text);
        }
        /// <summary>
        /// A key passes when it is unseen or its stored time has been reached, and then gets now +
        /// interval. Example: interval 0.25 at now=10 stores 10.25; a call at 10.1 is refused and
        /// one at 10.25 passes. Once 512 keys exist, new keys are refused while existing keys keep
        /// working, which bounds growth from keys that embed peer ids.
        /// </summary>
        private static bool Allow(Dictionary<string, double> times, string key, double interval)
        {
            double now = LocalClock();
            if (times.TryGetValue(key, out double old) && now < old) return false;
            // Bound caller-controlled numeric keys.
            if (times.Count >= 512 && !times.ContainsKey(key)) return false;
            times[key] = now + interval;
            return true;
        }
        /// <summary>
        /// Finite overloads reject NaN and both infinities; the Vector3 form requires all three
        /// components to be finite.
        /// </summary>
        internal static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        internal static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        internal static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
        /// <summary>
        /// A non-finite value is replaced by the fallback before clamping. For example,
        /// SafeNumber(NaN, 10, 0, 100000) is 10 and SafeNumber(-5, 10, 0, 100000) is 0.
        /// </summary>
        private static float SafeNumber(float value, float fallback, float min, float max) =>
            Mathf.Clamp(Finite(value) ? value : fallback, min, max);
        /// <summary>
        /// Damage is skipped for a dead character, or when a stored health value exists and is NaN,
        /// infinite or at most zero. A missing health value alone does not cause a skip.
        /// </summary>
        internal static bool SkipDamageForHealth(bool dead, bool hasHealth, float health) =>
            dead || (hasHealth && (!Finite(health) || health <= 0f));
        /// <summary>
        /// Routed RPCs carry the method as an int hash, so each of the six names is hashed with the
        /// same GetStableHashCode and compared.
        /// </summary>
        internal static bool IsBattleRoyaleMethod(int hash) =>
            hash == RpcRequest.GetStableHashCode() || hash == RpcState.GetStableHashCode() ||
            hash == RpcSnapshotRequest.GetStableHashCode() || hash == RpcStateAck.GetStableHashCode() ||
            hash == RpcZoneDamage.GetStableHashCode() || hash == RpcDamageAck.GetStableHashCode();
        /// <summary>
        /// Pure decision used by ValidateIngress. The real peer must be ready, its uid must equal
        /// the sender claimed in the header, the RPC must be addressed to this process's uid rather
        /// than broadcast, and it must carry no target ZDO. A server then accepts only the four
        /// client-to-server methods. A client accepts only state and zone damage, and only over the
        /// server connection.
        /// </summary>
        internal static bool AcceptIngress(bool server, bool ready, bool serverConnection,
            long actualPeer, long claimedPeer, long target, long local, bool globalTarget, int method)
        {
            if (!ready || actualPeer != claimedPeer || target != local || !globalTarget) return false;
            if (server) return method == RpcRequest.GetStableHashCode() || method == RpcSnapshotRequest.GetStableHashCode() ||
                method == RpcStateAck.GetStableHashCode() || method == RpcDamageAck.GetStableHashCode();
            return serverConnection && (method == RpcState.GetStableHashCode() || method == RpcZoneDamage.GetStableHashCode());
        }
        /// <summary>
        /// Peeks at a routed RPC header and decides whether it may be delivered. Any method that is
        /// not one of this plugin's RPCs returns true untouched. The finally block restores the
        /// read position, so whoever handles the package next reads it from where it started. A
        /// truncated or malformed header throws inside the reads and is rejected.
        /// </summary>
        internal bool ValidateIngress(ZRpc transport, ZPackage package)
        {
            if (package == null) return false;
            int oldPos = package.GetPos();
            try
            {
                package.ReadLong();
                long claimed = package.ReadLong();
                long target = package.ReadLong();
                var targetZdo = package.ReadZDOID();
                int method = package.ReadInt();
                if (!IsBattleRoyaleMethod(method)) return true;
                var net = ZNet.instance;
                ZNetPeer actual = null;
                if (net != null && transport != null)
                    foreach (var candidate in net.GetPeers())
                        if (candidate.m_rpc == transport) { actual = candidate; break; }
                bool ok = net != null && actual != null && AcceptIngress(net.IsServer(), actual.IsReady(),
                    !net.IsServer() && actual == net.GetServerPeer(), actual.m_uid, claimed, target,
                    ZNet.GetUID(), targetZdo.IsNone(), method);
                if (!ok) Diagnose("rpc-ingress-rejected", "Rejected BR RPC: transport identity, direction or target mismatch; claimed=" + claimed + " method=" + method,
                    warning: true, interval: 10);
                return ok;
            }
            catch (Exception e)
            {
                Diagnose("rpc-header-invalid", "Rejected malformed routed RPC header: " + e.GetType().Name,
                    warning: true, interval: 10);
                return false;
            }
            finally { package.SetPos(oldPos); }
        }
        /// <summary>
        /// On a server only its own uid counts, which covers a host sending to itself. On a client
        /// the sender must be the uid of the server peer, and only while that peer is ready.
        /// </summary>
        private bool IsServerSender(long sender)
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && server.IsReady() && sender == server.m_uid;
        }
        /// <summary>
        /// Server-side guard for acks and snapshot requests: the sender must be a known peer that
        /// is currently ready.
        /// </summary>
        private bool IsConnectedPeer(long sender)
        {
            var peer = ZNet.instance == null ? null : ZNet.instance.GetPeer(sender);
            return peer != null && peer.IsReady();
        }
        /// <summary>
        /// True only while RestorePvp calls SetPVP, so AllowPvpNotice lets the notices caused by
        /// restoring through.
        /// </summary>
        internal bool _restoringPvp;
        private ZNet _network;
        private ZRoutedRpc _registeredRouter;
        /// <summary>
        /// Client-side record of the ready server peer's uid, where 0 means none. MaintainNetwork
        /// resets the session whenever it changes.
        /// </summary>
        private long _serverPeerId;
        /// <summary>
        /// The server increments _revision on each BroadcastState and _snapshotSerial on each
        /// SendState. A client keeps the highest accepted serial in _lastSnapshotSerial and drops
        /// anything not newer.
        /// </summary>
        private long _revision, _snapshotSerial, _lastSnapshotSerial;
        /// <summary>
        /// _matchId rises on every start and stop, so damage stamped for an earlier match no longer
        /// matches. _damageSequence counts server ticks, and _lastDamageSequence is the highest
        /// tick a client has applied.
        /// </summary>
        private long _matchId, _damageSequence, _lastDamageSequence;
        /// <summary>
        /// Server-generated Guid in "N" format (32 characters); a client adopts it from its first
        /// accepted snapshot.
        /// </summary>
        private string _session;
        /// <summary>
        /// The server sets _hasSnapshot as soon as it creates a session, while a client sets it on
        /// its first accepted state. _snapshotNeeded makes MaintainNetwork ask for a snapshot
        /// without waiting for staleness.
        /// </summary>
        private bool _hasSnapshot, _snapshotNeeded;
        private GameObject _hudRoot;
        private TextMeshProUGUI _hudTitle, _hudTimer, _hudDanger;
        /// <summary>
        /// Cached once found; ResetSession clears it so a new session searches again.
        /// </summary>
        private static TMP_FontAsset _valheimNorseBold;
        private static string _selectedLanguage;
        /// <summary>
        /// The cached language is reused for up to 2 s of realtime before GetSelectedGameLanguage
        /// probes again.
        /// </summary>
        private static float _nextLanguageProbeAt;
        /// <summary>
        /// Server-side bookkeeping per peer uid. AckRevision stays -1 until the first valid state
        /// ack, and ApplyServerDamage withholds damage until then. FirstUnackedAt is -1 when no
        /// damage is outstanding and otherwise marks when the oldest unacknowledged damage was
        /// sent.
        /// </summary>
        private sealed class PeerDiagnostics
        {
            internal long LastDamageSent, LastDamageAck, AckRevision = -1;
            internal double FirstUnackedAt = -1, LastStateAckAt, FirstSeenAt = LocalClock();
            internal ZDOID Character;
        }
        /// <summary>
        /// Entries are created when a peer first becomes ready, or lazily by damage and ack code.
        /// They are removed when the peer drops out of the ready set.
        /// </summary>
        private readonly Dictionary<long, PeerDiagnostics> _peers = new Dictionary<long, PeerDiagnostics>();
        private Player _pvpPlayer;
        /// <summary>
        /// _previousPvp holds the local player's PvP setting from before the match forced it on.
        /// _pvpCaptured says whether that value is still waiting to be restored.
        /// </summary>
        private bool _pvpCaptured, _previousPvp, _pvpNoticeShown;
        /// <summary>
        /// Reflection handles into game internals. Every use checks them for null and treats null
        /// as unavailable: admin checks fail closed, and lethal damage is refused.
        /// </summary>
        private static readonly FieldInfo AdminListField = AccessTools.Field(typeof(ZNet), "m_adminList");
        private static readonly MethodInfo AdminContains = AccessTools.Method(typeof(ZNet), "ListContainsId", new Type[] { typeof(SyncedList), typeof(string) });
        private static readonly MethodInfo CheckDeath = AccessTools.Method(typeof(Character), "CheckDeath", Type.EmptyTypes);
        private static readonly FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");
        /// <summary>
        /// With throwOnError false this yields null when the type cannot be loaded, and the two
        /// lookups below then stay null as well.
        /// </summary>
        private static readonly Type LocalizationType = Type.GetType("Localization, assembly_guiutils", false);
        private static readonly MethodInfo SelectedLanguage = LocalizationType == null ? null :
            AccessTools.Method(LocalizationType, "GetSelectedLanguage", Type.EmptyTypes);
        private static readonly PropertyInfo LocalizationInstance = LocalizationType == null ? null :
            AccessTools.Property(LocalizationType, "instance");
        /// <summary>
        /// Written as the first int of every state package; a client rejects any state whose first
        /// int differs.
        /// </summary>
        private const int Protocol = 110;
        /// <summary>
        /// Names registered with the routed RPC system. Their stable hashes are what
        /// IsBattleRoyaleMethod and AcceptIngress compare against.
        /// </summary>
        private const string RpcRequest = "XBR110_Request", RpcState = "XBR110_State", RpcSnapshotRequest = "XBR110_SnapshotRequest",
            RpcStateAck = "XBR110_StateAck", RpcZoneDamage = "XBR110_ZoneDamage", RpcDamageAck = "XBR110_DamageAck";

        /// <summary>
        /// Instance and Log are set first because SetupConfigWatcher logs through Log on failure
        /// and other members reach the plugin through Instance. Config is bound before patching.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();
            SetupConfigWatcher();
            _harmony = new Harmony(GUID);
            _harmony.PatchAll();
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        /// <summary>
        /// Tears down in a fixed order: HUD, PvP (restored or discarded), minimap helpers, fire
        /// visual, watcher, Harmony patches, and finally Instance. Passing true to RestorePvp drops
        /// the capture when no owned living player remains to restore.
        /// </summary>
        private void OnDestroy()
        {
            // The HUD reference is cleared after the Destroy attempt, even when the root was
            // already gone.
            if (_hudRoot != null) Destroy(_hudRoot); _hudRoot = null;
            RestorePvp(true);
            MinimapUpdatePatch.Cleanup();
            if (_zoneFireVisual != null) Destroy(_zoneFireVisual); _zoneFireVisual = null;
            if (_watcher != null) { _watcher.Dispose(); _watcher = null; }
            if (_harmony != null) _harmony.UnpatchSelf();
            Instance = null;
        }

        /// <summary>
        /// Declares every setting with its default and description. Ranges are applied where values
        /// are read: radii through SafeNumber in SetCurrentZone and SetNextZone, damage in
        /// SyncServerSettings, and the countdown in StartMatch.
        /// </summary>
        private void BindConfig()
        {
            StartHotkey = Config.Bind("Controls", "StartHotkey", new KeyboardShortcut(KeyCode.F7),
                "Start/stop match request from an admin client.");
            PlaceZoneHotkey = Config.Bind("Controls", "PlaceZoneHotkey", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftShift),
                "Place or move a zone on the large map. Mouse0 = left mouse button; Mouse1 = right mouse button; Mouse2 = middle mouse button (wheel click). Example: LeftShift + Mouse0.");
            CancelZoneHotkey = Config.Bind("Controls", "CancelZoneHotkey", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftControl),
                "Cancel the next/current zone on the large map. Mouse0 = left mouse button; Mouse1 = right mouse button; Mouse2 = middle mouse button (wheel click). Example: LeftControl + Mouse0.");
            StartCountdown = Config.Bind("Match", "StartCountdown", 10f,
                "Seconds between admin start and actual match start. Damage is disabled during this countdown.");
            InitialRadius = Config.Bind("Zone", "InitialRadius", 3000f,
                "Initial safe-zone radius used by Shift+LeftClick / br zone when radius is omitted.");
            NextRadiusMultiplier = Config.Bind("Zone", "NextRadiusMultiplier", 0.5f,
                "Next-zone radius as a multiplier of the current radius. 0.5 = 50%. Used when an explicit radius is not supplied.");
            MinimumRadius = Config.Bind("Zone", "MinimumRadius", 25f,
                "Minimum automatically calculated next-zone radius.");
            WaitBeforeShrink = Config.Bind("Zone", "WaitBeforeShrink", 300f,
                "Seconds from assigning the next safe zone until shrinking starts.");
            ShrinkDuration = Config.Bind("Zone", "ShrinkDuration", 180f,
                "Seconds used to move/shrink from current zone to next zone.");
            RequireNextInsideCurrent = Config.Bind("Zone", "RequireNextZoneInsideCurrent", true,
                "Reject a next circle that is not fully inside the current circle.");
            OutsideDamage = Config.Bind("Damage", "OutsideDamage", 10f,
                "Direct health removed per tick outside the current safe zone. Bypasses armor, blocking and elemental resistances.");
            DamageInterval = Config.Bind("Damage", "DamageInterval", 2f,
                "Seconds between damage ticks.");
            ShowHud = Config.Bind("UI", "ShowHud", true,
                "Show match/zone/timer information on screen.");
            DiagnosticLogging = Config.Bind("Diagnostics", "Enabled", true, "Log RPC, zone, HUD and damage summaries. Warnings remain enabled.");
            DiagnosticInterval = Config.Bind("Diagnostics", "SummaryInterval", 30f, "Seconds between repeated diagnostic summaries (5..300). Warnings are limited separately.");
        }

        /// <summary>
        /// Watches only this plugin's config file in its own directory, falling back to the BepInEx
        /// config path if no directory can be derived. If the watcher cannot be created, hot reload
        /// is simply absent and a warning is logged.
        /// </summary>
        private void SetupConfigWatcher()
        {
            try
            {
                string file = Config.ConfigFilePath;
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(file) ?? Paths.ConfigPath, Path.GetFileName(file));
                _watcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                // Interlocked keeps the flag write atomic against the main thread's Exchange in
                // Update.
                _watcher.Changed += (_, __) => System.Threading.Interlocked.Exchange(ref _reloadPending, 1);
                _watcher.Created += (_, __) => System.Threading.Interlocked.Exchange(ref _reloadPending, 1);
                _watcher.Renamed += (_, __) => System.Threading.Interlocked.Exchange(ref _reloadPending, 1);
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Log.LogWarning("Config watcher unavailable: " + e); }
        }

        /// <summary>
        /// Each stage runs in its own try block, so a failure in reload, networking, gameplay or
        /// HUD does not stop the others.
        /// </summary>
        private void Update()
        {
            // Debounce: every frame that sees the flag pushes the reload 0.35 s later. Events at
            // t=5.0 and t=5.2 produce a single reload at about 5.55.
            if (System.Threading.Interlocked.Exchange(ref _reloadPending, 0) != 0) _reloadAt = LocalClock() + 0.35;
            if (_reloadAt > 0 && LocalClock() >= _reloadAt)
            {
                _reloadAt = -1;
                // On a server a reload re-applies damage settings and broadcasts a new revision,
                // so clients pick up the changed timings.
                try { Config.Reload(); if (ZNet.instance != null && ZNet.instance.IsServer()) { SyncServerSettings(); BroadcastState(); } Diagnose("config", "Configuration reloaded."); }
                catch (Exception e) { Diagnose("config-error", "Config reload failed: " + e, warning: true); }
            }
            try { MaintainNetwork(); }
            catch (Exception e) { Diagnose("network-error", "Network update failed: " + e, warning: true); }
            // Gameplay needs both the network and the routed RPC system; without them only the HUD
            // update runs.
            if (ZNet.instance != null && ZRoutedRpc.instance != null)
            {
                try
                {
                    UpdatePvp();
                    // The start hotkey is ignored while the console, chat, a text box, the menu,
                    // the inventory or a virtual keyboard has focus.
                    if (Player.m_localPlayer != null && !IsTextInputActive())
                        if (StartHotkey.Value.IsDown()) SendRequest("toggle");
                    // Only the server sends damage; every process, server included, runs the
                    // cosmetic outside-zone visual.
                    if (ZNet.instance.IsServer()) ApplyServerDamage();
                    ApplyLocalZoneVisual();
                }
                catch (Exception e) { Diagnose("gameplay-error", "Gameplay update failed: " + e, warning: true); }
            }
            try { UpdateTmpHud(); }
            catch (Exception e) { Diagnose("hud-error", "HUD update failed; recreation scheduled: " + e, warning: true); DestroyHud(); _nextHudAttempt = LocalClock() + 1; }
        }

        /// <summary>
        /// Clears every per-connection value: PvP capture, zone state, counters, peer records,
        /// throttles, font cache, HUD and fire visual. With resetRouter false, _registeredRouter is
        /// kept so handlers are not registered a second time on the same router.
        /// </summary>
        private void ResetSession(bool resetRouter = true)
        {
            RestorePvp(true); ZoneState.Reset();
            if (resetRouter) _registeredRouter = null;
            // Counters restart at 0. This is safe because the session changes with every reset, so
            // old stamps can no longer match.
            _serverPeerId = _revision = _snapshotSerial = _lastSnapshotSerial = _matchId = 0; _damageSequence = _lastDamageSequence = 0;
            // _snapshotNeeded with _nextSnapshotAt = 0 makes a client request a snapshot as soon
            // as a ready server is seen.
            _hasSnapshot = false; _snapshotNeeded = true; _session = null; _nextSyncAt = _nextSnapshotAt = _nextServerDamageAt = _nextVisualAt = _lastStateAt = 0;
            _peers.Clear(); _rpcTimes.Clear(); _logTimes.Clear(); _valheimNorseBold = null; _nextFontProbe = 0; _lastHudStatus = null; DestroyHud();
            if (_zoneFireVisual != null) Destroy(_zoneFireVisual); _zoneFireVisual = null;
        }
        /// <summary>
        /// Runs every frame. It resets when the ZNet object or the router instance changes and
        /// registers handlers once per router. The server then sends each ready peer a state every
        /// 5 s and prunes departed peers. A client tracks the server uid and requests snapshots
        /// when it has none or its state is old.
        /// </summary>
        private void MaintainNetwork()
        {
            var net = ZNet.instance;
            var router = ZRoutedRpc.instance;
            // The router comparison only counts once a router has been registered, so a router
            // appearing for the first time triggers registration but not a reset.
            if (!ReferenceEquals(_network, net) || (_registeredRouter != null && !ReferenceEquals(_registeredRouter, router)))
            {
                // The router bookkeeping is cleared only if the router itself changed; a new ZNet
                // on the same router keeps its registration.
                ResetSession(!ReferenceEquals(_registeredRouter, router));
                _network = net;
                if (net != null && net.IsServer()) { _session = Guid.NewGuid().ToString("N"); _hasSnapshot = true; SyncServerSettings(); }
            }
            if (net == null || router == null) return;
            if (!ReferenceEquals(_registeredRouter, router))
            {
                router.Register<ZPackage>(RpcRequest, RPC_Request);
                router.Register<ZPackage>(RpcState, RPC_State);
                // The snapshot request carries no payload; the sender id alone selects the reply
                // target.
                router.Register(RpcSnapshotRequest, RPC_SnapshotRequest);
                router.Register<ZPackage>(RpcStateAck, RPC_StateAck);
                router.Register<ZPackage>(RpcZoneDamage, RPC_ZoneDamage);
                router.Register<ZPackage>(RpcDamageAck, RPC_DamageAck);
                _registeredRouter = router;
                Diagnose("registered", "RPC registered; protocol=" + Protocol + " uid=" + ZNet.GetUID(), interval: 0);
            }
            double now = LocalClock();
            if (net.IsServer())
            {
                // Makes sure the server has a session before any SendState, because SendState
                // returns early while _session is null.
                if (_session == null) { _session = Guid.NewGuid().ToString("N"); _hasSnapshot = true; SyncServerSettings(); }
                if (now < _nextSyncAt) return;
                // The 5 s loop also serves as a heartbeat: clients treat a state older than 12 s
                // as a reason to request a snapshot and warn at 15 s.
                _nextSyncAt = now + 5;
                var active = new HashSet<long>();
                foreach (ZNetPeer peer in net.GetPeers())
                    if (peer.IsReady())
                    {
                        active.Add(peer.m_uid);
                        if (!_peers.TryGetValue(peer.m_uid, out var diag)) { diag = new PeerDiagnostics(); _peers[peer.m_uid] = diag; Diagnose("join-" + peer.m_uid, "Ready peer=" + peer.m_uid + " character=" + peer.m_characterID, interval: 0); }
                        SendState(peer.m_uid);
                        // Warns when a peer has not acked any state within 15 s of being seen, or
                        // when its last ack is more than 15 s old. A common cause is a peer that
                        // is not running the same VERSION, because RPC_StateAck ignores acks
                        // carrying a different version.
                        if ((diag.AckRevision < 0 && now - diag.FirstSeenAt > 15) || (diag.AckRevision >= 0 && now - diag.LastStateAckAt > 15))
                            Diagnose("sync-peer-" + peer.m_uid, "No recent state ACK peer=" + peer.m_uid + "; check that both sides run " + VERSION + ".", warning: true, interval: 30);
                    }
                // Keys are copied to lists first because removing from a Dictionary while
                // enumerating it throws.
                foreach (long gone in new List<long>(_peers.Keys))
                    if (!active.Contains(gone))
                    {
                        _peers.Remove(gone);
                        // The "-" + uid suffix matches keys like "control-123" or "join-123" but
                        // not "control-4123", because the dash must come directly before the uid.
                        foreach (var k in new List<string>(_rpcTimes.Keys)) if (k.EndsWith("-" + gone, StringComparison.Ordinal)) _rpcTimes.Remove(k);
                        foreach (var k in new List<string>(_logTimes.Keys)) if (k.EndsWith("-" + gone, StringComparison.Ordinal)) _logTimes.Remove(k);
                    }
                Diagnose("server-summary", "Zone rev=" + _revision + " peers=" + active.Count + " " + ZoneState.Describe());
            }
            else
            {
                ZNetPeer server = net.GetServerPeer();
                // 0 stands for no ready server; any change of this value triggers a client-side
                // reset.
                long serverUid = server != null && server.IsReady() ? server.m_uid : 0;
                // A new or lost server invalidates the adopted session, so everything is cleared
                // while the router registration is kept. The frame ends there and requests start
                // on the next frame.
                if (_serverPeerId != serverUid) { ResetSession(false); _serverPeerId = serverUid; return; }
                if (serverUid == 0) { Diagnose("waiting-server", "Waiting for ready server peer."); return; }
                // Requests are spaced at least 3 s apart. They are sent when there is no snapshot
                // yet, when one was flagged as needed, or when the last state is more than 12 s
                // old.
                if (now >= _nextSnapshotAt && (!_hasSnapshot || _snapshotNeeded || now - _lastStateAt > 12))
                {
                    _nextSnapshotAt = now + 3;
                    router.InvokeRoutedRPC(serverUid, RpcSnapshotRequest);
                    Diagnose("snapshot-request", "Snapshot requested from=" + serverUid + " received=" + _hasSnapshot);
                }
                if (_hasSnapshot && now - _lastStateAt > 15)
                    Diagnose("stale-state", "State heartbeat stale age=" + (now - _lastStateAt).ToString("F1") + "s; requesting resync.", warning: true, interval: 15);
            }
        }

        /// <summary>
        /// Copies damage settings into ZoneState with clamping: damage 0..100000 (fallback 10) and
        /// tick 0.1..3600 s (fallback 2). A DamageInterval of 0 therefore becomes 0.1. The wait
        /// length is refreshed only during Waiting, so a reload changes the countdown already in
        /// progress but not a shrink.
        /// </summary>
        private void SyncServerSettings()
        {
            ZoneState.DamageAmount = SafeNumber(OutsideDamage.Value, 10, 0, 100000);
            ZoneState.DamageTick = SafeNumber(DamageInterval.Value, 2, 0.1f, 3600);
            if (ZoneState.Phase == ZonePhase.Waiting)
                ZoneState.WaitSecondsAtAssignment = SafeNumber(WaitBeforeShrink.Value, 300, 0, 86400);
        }
        /// <summary>
        /// Forcing applies only to the local player, during a running match, once a snapshot
        /// exists.
        /// </summary>
        internal bool ForcePvp(Player player) => player == Player.m_localPlayer && ZoneState.Running && _hasSnapshot;
        /// <summary>
        /// Records the pre-match PvP value only on the first capture. A later capture for a
        /// different player object just switches _pvpPlayer and keeps the original _previousPvp.
        /// </summary>
        private void CapturePvp(Player player)
        {
            if (_pvpCaptured && _pvpPlayer == player) return;
            if (!_pvpCaptured) { _previousPvp = player.IsPVPEnabled(); _pvpCaptured = true; _pvpNoticeShown = false; }
            _pvpPlayer = player;
        }
        /// <summary>
        /// Rewrites a requested PvP value to true for the owned local player during a match. The
        /// prior setting is captured before the override, so RestorePvp can return to it.
        /// </summary>
        internal void GuardPvp(Player player, ref bool pvp)
        {
            if (!ForcePvp(player) || !player.IsOwner()) return;
            CapturePvp(player);
            if (!pvp) Diagnose("pvp-block", "Prevented disabling PvP during the match.");
            pvp = true;
        }
        /// <summary>
        /// Restores PvP as soon as the match stops running. During a match it turns PvP back on
        /// every frame the local owned player has it off.
        /// </summary>
        private void UpdatePvp()
        {
            Player player = Player.m_localPlayer;
            if (_pvpCaptured && !ZoneState.Running) RestorePvp();
            if (player == null || !player.IsOwner() || !ForcePvp(player)) return;
            CapturePvp(player);
            if (!player.IsPVPEnabled()) { player.SetPVP(true); Diagnose("pvp-on", "PvP enabled for local player."); }
        }
        /// <summary>
        /// Puts back the pre-match PvP value. If no owned, living local player exists, the capture
        /// is kept and retried on a later frame, unless discardIfUnavailable is set, as in
        /// ResetSession and OnDestroy, in which case it is dropped.
        /// </summary>
        private void RestorePvp(bool discardIfUnavailable = false)
        {
            if (!_pvpCaptured) return;
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsOwner() || player.IsDead())
            {
                if (discardIfUnavailable) { _pvpCaptured = false; _pvpPlayer = null; }
                return;
            }
            _restoringPvp = true;
            try
            {
                // _restoringPvp is raised around SetPVP so AllowPvpNotice passes the notices it
                // produces, and the finally block lowers it even if SetPVP throws.
                if (player.IsPVPEnabled() != _previousPvp) player.SetPVP(_previousPvp);
                _pvpCaptured = false; _pvpPlayer = null;
            }
            finally { _restoringPvp = false; }
        }
        /// <summary>
        /// Returning false hides a notice. During a match, for the local player, "PvP off" notices
        /// are hidden and "PvP on" is shown once per capture. Outside a match, for other
        /// characters, or while restoring, every notice passes.
        /// </summary>
        internal bool AllowPvpNotice(Character character, string message)
        {
            if (_restoringPvp || character != Player.m_localPlayer || !ZoneState.Running || !_hasSnapshot) return true;
            if (message == "$msg_pvpoff") return false;
            if (message != "$msg_pvpon") return true;
            if (_pvpNoticeShown) { Diagnose("pvp-notice", "Suppressed repeated PvP notification."); return false; }
            _pvpNoticeShown = true; return true;
        }
        /// <summary>
        /// Any open console, focused chat, text prompt, minimap text entry, menu, inventory or
        /// virtual keyboard counts as text input.
        /// </summary>
        internal static bool IsTextInputActive()
        {
            if (Console.instance != null && Console.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            return TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsActive() ||
                InventoryGui.IsVisible() || ZInput.VirtualKeyboardOpen;
        }

        /// <summary>
        /// Builds the control package as action string, position, radius, in that order, which
        /// RPC_Request reads back. On a server the package is rewound to position 0 and handled
        /// directly as if sent by the server's own uid, which IsAuthorized accepts. Non-finite
        /// input is refused before sending.
        /// </summary>
        internal void SendRequest(string action, Vector3 pos = default, float radius = 0)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            if (!Finite(pos) || !Finite(radius)) { Diagnose("bad-request", "Invalid control coordinates/radius.", warning: true); return; }
            ZPackage pkg = new ZPackage();
            pkg.Write(action); pkg.Write(pos); pkg.Write(radius);
            if (ZNet.instance.IsServer()) { pkg.SetPos(0); RPC_Request(ZNet.GetUID(), pkg); return; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || !server.IsReady()) { Diagnose("request-no-server", "Control request skipped: server not ready.", warning: true); return; }
            Diagnose("request-send", "Control TX action=" + action + " to=" + server.m_uid, interval: 0.25);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest, pkg);
        }

        /// <summary>
        /// Server-side handler for control requests. Senders must be admins, at most one request
        /// per 0.25 s, with packages of at most 256 bytes and |x|, |z| and radius no more than
        /// 100000. A zero or negative radius passes, and the zone setters treat it as use the
        /// default. Every recognised action ends with BroadcastState, even when the handler itself
        /// refused the change, which still increments the revision.
        /// </summary>
        private void RPC_Request(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!IsAuthorized(sender)) { Diagnose("unauthorized", "Rejected non-admin control RPC sender=" + sender, warning: true); return; }
            if (!Allow(_rpcTimes, "control-" + sender, 0.25)) return;
            try
            {
                if (pkg == null || pkg.Size() > 256) throw new InvalidDataException("control size");
                string action = pkg.ReadString(); Vector3 pos = pkg.ReadVector3(); float radius = pkg.ReadSingle();
                if (!Finite(pos) || !Finite(radius) || Mathf.Abs(pos.x) > 100000 || Mathf.Abs(pos.z) > 100000 || radius > 100000)
                    throw new InvalidDataException("invalid coordinates/radius");
                Diagnose("control", "Control RX sender=" + sender + " action=" + action + " pos=" + pos + " radius=" + radius, interval: 0.25);
                switch (action)
                {
                    // toggle stops a match that is counting down or running and otherwise starts
                    // one.
                    case "toggle": if (ZoneState.Running || ZoneState.Starting) StopMatch(); else StartMatch(); break;
                    case "start": StartMatch(); break;
                    case "stop": StopMatch(); break;
                    case "zone": SetCurrentZone(pos, radius); break;
                    case "next": SetNextZone(pos, radius); break;
                    case "cancelnext": CancelNextZone(); break;
                    case "cancelzone": CancelAssignedZone(); break;
                    // Unknown actions return before BroadcastState, so they do not change the
                    // revision.
                    default: Diagnose("unknown-control", "Unknown control action.", warning: true); return;
                }
                BroadcastState();
            }
            catch (Exception e) { Diagnose("control-error", "Control RPC failed: " + e, warning: true); }
        }
        /// <summary>
        /// Refused while shrinking, because the shrink interpolates toward the next zone. Otherwise
        /// the next zone is dropped and the phase returns to Idle.
        /// </summary>
        private void CancelNextZone()
        {
            if (ZoneState.Phase == ZonePhase.Shrinking) { Diagnose("cancel-shrinking", "Cannot cancel during shrinking.", warning: true); return; }
            ZoneState.HasNext = false; ZoneState.Phase = ZonePhase.Idle;
        }
        /// <summary>
        /// Needs a current zone. Incrementing _matchId invalidates damage stamped for any earlier
        /// match, and per-peer damage tracking is reset for the new match. With StartCountdown 10,
        /// MatchStartAt is now + 10, and FixedUpdate switches to Running once the server clock
        /// reaches it.
        /// </summary>
        private void StartMatch()
        {
            if (ZoneState.Running || ZoneState.Starting) return;
            if (!ZoneState.HasCurrent) { Log.LogWarning("Cannot start: current safe zone is not set."); return; }
            _matchId++; _damageSequence = 0;
            foreach (var diag in _peers.Values) { diag.LastDamageSent = diag.LastDamageAck = 0; diag.FirstUnackedAt = -1; diag.Character = ZDOID.None; }
            // The countdown is clamped to 0..86400 s, so 0 starts the match on the next
            // FixedUpdate.
            ZoneState.Starting = true; ZoneState.MatchStartAt = ServerTime() + SafeNumber(StartCountdown.Value, 10f, 0f, 86400f); SyncServerSettings();
            Log.LogInfo("Battle Royale countdown started; match=" + _matchId);
        }
        /// <summary>
        /// Freezes the zone at its interpolated position, so stopping halfway through a 1000→500
        /// shrink leaves a current radius of 750. Incrementing _matchId makes clients classify
        /// damage still in flight as state-mismatch.
        /// </summary>
        private void StopMatch()
        {
            ZoneState.CurrentCenter = GetEffectiveCurrentCenter(); ZoneState.CurrentRadius = GetEffectiveCurrentRadius();
            ZoneState.Running = ZoneState.Starting = false; ZoneState.Phase = ZonePhase.Idle;
            _matchId++;
            RestorePvp();
            Log.LogInfo("Battle Royale stopped.");
        }

        /// <summary>
        /// The local uid is authorised, which covers the host and SendRequest on the server. Any
        /// other sender must be a ready peer with a socket whose host name is in the server's admin
        /// list, queried by reflection. A missing handle or any exception denies the request.
        /// </summary>
        private bool IsAuthorized(long sender)
        {
            if (sender == ZNet.GetUID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady() || peer.m_rpc == null || peer.m_rpc.GetSocket() == null) return false;
            try
            {
                object admins = AdminListField == null ? null : AdminListField.GetValue(ZNet.instance);
                if (admins == null || AdminContains == null) return false;
                return (bool)AdminContains.Invoke(ZNet.instance, new object[] { admins, peer.m_rpc.GetSocket().GetHostName() });
            }
            catch (Exception e) { Diagnose("admin-api", "Admin check failed: " + e, warning: true); return false; }
        }
        /// <summary>
        /// Cancels one level per call: the next zone first, then the current zone. With both set,
        /// the first call removes the next zone and the second removes the current one and ends any
        /// match. Nothing changes while shrinking.
        /// </summary>
        private void CancelAssignedZone()
        {
            if (ZoneState.Phase == ZonePhase.Shrinking)
            {
                Log.LogWarning("Cannot cancel a zone while shrinking is in progress.");
                return;
            }

            if (ZoneState.HasNext)
            {
                ZoneState.HasNext = false;
                ZoneState.Phase = ZonePhase.Idle;
                Log.LogInfo("Next zone cancelled.");
                return;
            }

            if (ZoneState.HasCurrent)
            {
                ZoneState.HasCurrent = false;
                ZoneState.HasNext = false;
                ZoneState.Phase = ZonePhase.Idle;
                ZoneState.Running = false;
                ZoneState.Starting = false;
                Log.LogInfo("Current/start zone cancelled.");
            }
        }

        /// <summary>
        /// A zero or negative radius falls back to InitialRadius clamped to 1..100000. The center
        /// is flattened to y=0 because every distance check is horizontal. Setting a current zone
        /// discards any next zone and returns to Idle.
        /// </summary>
        private void SetCurrentZone(Vector3 pos, float radius)
        {
            if (radius <= 0) radius = SafeNumber(InitialRadius.Value, 3000, 1, 100000);
            ZoneState.CurrentCenter = Flat(pos);
            ZoneState.CurrentRadius = Mathf.Max(1, radius);
            ZoneState.HasCurrent = true;
            ZoneState.HasNext = false;
            ZoneState.Phase = ZonePhase.Idle;
            Log.LogInfo(string.Format("Current zone: X={0:F0} Z={1:F0} R={2:F0}", pos.x, pos.z, radius));
        }

        /// <summary>
        /// Requires a current zone and is refused during a shrink. Re-issuing it while a next zone
        /// exists moves that zone and restarts its waiting timer.
        /// </summary>
        private void SetNextZone(Vector3 pos, float radius)
        {
            if (!ZoneState.HasCurrent) { Log.LogWarning("Set current zone first."); return; }
            if (ZoneState.Phase == ZonePhase.Shrinking) { Log.LogWarning("Cannot assign or move the next zone while shrinking is in progress."); return; }
            bool moving = ZoneState.HasNext;

            // Radius resolution: a positive value is kept, with a floor of 1. Otherwise a moved
            // zone keeps its previous radius, and a new one uses max(MinimumRadius, current ×
            // multiplier). With current 3000, multiplier 0.5 and minimum 25 this gives 1500; with
            // current 40 it gives max(25, 20) = 25.
            if (radius <= 0)
            {
                if (moving) radius = ZoneState.NextRadius;
                else
                {
                    float multiplier = SafeNumber(NextRadiusMultiplier.Value, 0.5f, 0.01f, 1f);
                    // MinimumRadius is capped at the current radius, so an automatic next radius
                    // never exceeds the current one.
                    radius = Mathf.Max(SafeNumber(MinimumRadius.Value, 25f, 1, ZoneState.CurrentRadius), ZoneState.CurrentRadius * multiplier);
                }
            }
            else radius = Mathf.Max(1, radius);

            pos = Flat(pos);
            // Containment check: distance + radius must not exceed the current radius. With a
            // current zone of radius 3000 at the origin, a next zone 1000 away with radius 1500
            // fits (2500 ≤ 3000), while radius 2500 is rejected (3500 > 3000).
            if (RequireNextInsideCurrent.Value)
            {
                float centerDistance = DistanceXZ(ZoneState.CurrentCenter, pos);
                if (centerDistance + radius > ZoneState.CurrentRadius)
                {
                    Log.LogWarning(string.Format("Next zone rejected: distance {0:F0} + radius {1:F0} > current radius {2:F0}.",
                        centerDistance, radius, ZoneState.CurrentRadius));
                    return;
                }
            }

            ZoneState.NextCenter = pos;
            ZoneState.NextRadius = radius;
            ZoneState.HasNext = true;
            ZoneState.Phase = ZonePhase.Waiting;
            // The waiting timer starts now and the wait length is frozen for this assignment, also
            // when the zone is only moved.
            ZoneState.PhaseStartedAt = ServerTime();
            ZoneState.WaitSecondsAtAssignment = SafeNumber(WaitBeforeShrink.Value, 300, 0, 86400);
            Log.LogInfo(string.Format("Next zone {0}: X={1:F0} Z={2:F0} R={3:F0}; wait={4:F0}s",
                moving ? "moved" : "assigned", pos.x, pos.z, radius, ZoneState.WaitSecondsAtAssignment));
        }

        /// <summary>
        /// Server-only phase machine, run on the physics tick. The countdown ends in Running,
        /// Waiting moves to Shrinking once the wait has elapsed, and Shrinking moves to Idle once
        /// the shrink time has elapsed, when the next zone becomes current. Each transition calls
        /// BroadcastState so clients receive a new revision.
        /// </summary>
        private void FixedUpdate()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ZoneState.HasCurrent) return;
            try
            {
                double now = ServerTime();
                if (ZoneState.Starting && now >= ZoneState.MatchStartAt)
                {
                    ZoneState.Starting = false;
                    ZoneState.Running = true;
                    // A next zone assigned during the countdown has its waiting timer restarted at
                    // match start, so the wait counts from the real start.
                    if (ZoneState.HasNext)
                    {
                        ZoneState.Phase = ZonePhase.Waiting;
                        ZoneState.PhaseStartedAt = now;
                        ZoneState.WaitSecondsAtAssignment = SafeNumber(WaitBeforeShrink.Value, 300, 0, 86400);
                    }
                    // The first damage tick is due immediately after the start.
                    _nextServerDamageAt = now;
                    Log.LogInfo("Battle Royale started; match=" + _matchId);
                    BroadcastState();
                }

                if (!ZoneState.Running) return;

                if (ZoneState.Phase == ZonePhase.Waiting && ZoneState.HasNext && now - ZoneState.PhaseStartedAt >= ZoneState.WaitSecondsAtAssignment)
                {
                    ZoneState.Phase = ZonePhase.Shrinking;
                    ZoneState.PhaseStartedAt = now;
                    // The shrink start is snapshotted, because GetEffectiveCurrentCenter and
                    // GetEffectiveCurrentRadius interpolate from these values and not from the
                    // live current zone.
                    ZoneState.ShrinkFromCenter = ZoneState.CurrentCenter;
                    ZoneState.ShrinkFromRadius = ZoneState.CurrentRadius;
                    // The lower bound of 0.01 s keeps the interpolation divisor in the
                    // effective-zone getters above zero.
                    ZoneState.ShrinkSeconds = SafeNumber(ShrinkDuration.Value, 180f, 0.01f, 86400);
                    BroadcastState();
                }
                else if (ZoneState.Phase == ZonePhase.Shrinking && ZoneState.HasNext && now - ZoneState.PhaseStartedAt >= ZoneState.ShrinkSeconds)
                {
                    ZoneState.CurrentCenter = ZoneState.NextCenter;
                    ZoneState.CurrentRadius = ZoneState.NextRadius;
                    ZoneState.HasNext = false;
                    ZoneState.Phase = ZonePhase.Idle;
                    BroadcastState();
                }
            }
            catch (Exception e) { Diagnose("phase-error", "Zone phase update failed: " + e, warning: true); }
        }

        /// <summary>
        /// Server damage tick. It checks each ready peer's character ZDO, which must exist, be
        /// owned by that peer and have a finite position, and skips dead characters. Peers outside
        /// the effective circle receive a damage RPC, but only after they have acknowledged at
        /// least one state. The host's own player is handled separately at the end by calling
        /// ApplyAuthorizedZoneDamage directly.
        /// </summary>
        private void ApplyServerDamage()
        {
            if (!ZoneState.Running || ZoneState.Starting || !ZoneState.HasCurrent || ZDOMan.instance == null) return;
            double now = ServerTime();
            if (now < _nextServerDamageAt) return;
            // The next tick is scheduled before the amount check, so with DamageAmount 0 the timer
            // keeps advancing but nothing is sent.
            _nextServerDamageAt = now + ZoneState.DamageTick;
            if (ZoneState.DamageAmount <= 0) return;
            int inspected = 0, outside = 0, missing = 0;
            // One sequence number per tick, shared by all peers; clients use it to drop
            // duplicates.
            long sequence = ++_damageSequence;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                try
                {
                    ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    // The owner check ensures the character belongs to, and is simulated by, the
                    // peer that will receive the damage.
                    if (zdo == null || zdo.GetOwner() != peer.m_uid || !Finite(zdo.GetPosition())) { missing++; Diagnose("missing-zdo-" + peer.m_uid, "Damage skipped peer=" + peer.m_uid + " char=" + peer.m_characterID + "; character ZDO/owner not ready.", warning: true, interval: 30); continue; }
                    inspected++;
                    float health;
                    bool hasHealth = zdo.GetFloat(ZDOVars.s_health, out health);
                    if (SkipDamageForHealth(zdo.GetBool(ZDOVars.s_dead, false), hasHealth, health)) continue;
                    if (!hasHealth) Diagnose("health-default-" + peer.m_uid, "Character has no explicit health; using native alive/default-health semantics peer=" + peer.m_uid, interval: 30);
                    float distance = DistanceXZ(zdo.GetPosition(), GetEffectiveCurrentCenter());
                    if (distance <= GetEffectiveCurrentRadius()) continue;
                    outside++;
                    if (!_peers.TryGetValue(peer.m_uid, out var diag)) _peers[peer.m_uid] = diag = new PeerDiagnostics();
                    // Damage waits for the peer's first state ack, and the state is re-sent
                    // meanwhile. The message becomes a warning only 15 s after the peer was first
                    // seen.
                    if (diag.AckRevision < 0) { SendState(peer.m_uid); Diagnose("damage-handshake-" + peer.m_uid, "Damage deferred peer=" + peer.m_uid + "; waiting for " + VERSION + " state ACK.", warning: LocalClock() - diag.FirstSeenAt > 15, interval: 30); continue; }
                    // A peer whose acked revision is behind still receives damage in this tick,
                    // and also gets a fresh state.
                    if (diag.AckRevision != _revision) SendState(peer.m_uid);
                    if (diag.FirstUnackedAt >= 0 && LocalClock() - diag.FirstUnackedAt > 10)
                        Diagnose("damage-no-ack-" + peer.m_uid, "Damage ACK missing peer=" + peer.m_uid + " lastSent=" + diag.LastDamageSent + " lastAck=" + diag.LastDamageAck, warning: true, interval: 30);
                    // The sequence and character are recorded so RPC_DamageAck can check that an
                    // ack matches what was sent.
                    diag.LastDamageSent = sequence; diag.Character = peer.m_characterID;
                    if (diag.FirstUnackedAt < 0) diag.FirstUnackedAt = LocalClock();
                    ZPackage pkg = new ZPackage();
                    // Field order must match the reads in RPC_ZoneDamage: session, match,
                    // revision, sequence, character, server time, amount.
                    pkg.Write(_session); pkg.Write(_matchId); pkg.Write(_revision); pkg.Write(sequence);
                    pkg.Write(peer.m_characterID); pkg.Write(now); pkg.Write(ZoneState.DamageAmount);
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcZoneDamage, pkg);
                    Diagnose("damage-tx-" + peer.m_uid, "Damage TX peer=" + peer.m_uid + " char=" + peer.m_characterID + " seq=" + sequence + " rev=" + _revision + " distance=" + distance.ToString("F1") + " radius=" + GetEffectiveCurrentRadius().ToString("F1") + " amount=" + ZoneState.DamageAmount);
                }
                catch (Exception e) { Diagnose("damage-peer-" + peer.m_uid, "Peer damage failed: " + e, warning: true); }
            }
            Player local = Player.m_localPlayer;
            if (local != null && local.IsOwner() && !local.IsDead() && DistanceXZ(local.transform.position, GetEffectiveCurrentCenter()) > GetEffectiveCurrentRadius())
            {
                float before, after; string localResult = ApplyAuthorizedZoneDamage(local, ZoneState.DamageAmount, out before, out after);
                Diagnose("damage-local", "Listen-server damage=" + localResult + " hp=" + before + "->" + after, warning: localResult != "applied");
            }
            Diagnose("damage-summary", "Damage tick=" + sequence + " inspected=" + inspected + " outside=" + outside + " missing=" + missing);
        }

        /// <summary>
        /// Client-side damage receiver. Checks run in order and the first failure names the result:
        /// state-mismatch, match-inactive, old-revision, duplicate, character-not-ready, expired.
        /// Only when all pass is the damage applied. The result is acked back to the server in
        /// every case except a malformed package.
        /// </summary>
        private void RPC_ZoneDamage(long sender, ZPackage pkg)
        {
            if (!IsServerSender(sender)) { Diagnose("forged-damage", "Rejected damage sender=" + sender, warning: true); return; }
            try
            {
                if (pkg == null || pkg.Size() > 256) throw new InvalidDataException("damage size");
                string session = pkg.ReadString(); long match = pkg.ReadLong(), revision = pkg.ReadLong(), sequence = pkg.ReadLong();
                ZDOID character = pkg.ReadZDOID(); double sent = pkg.ReadDouble(); float amount = pkg.ReadSingle();
                if (!Finite(sent) || !Finite(amount) || amount <= 0 || amount > 100000 || sequence <= 0) throw new InvalidDataException("damage values");
                string result = null; float before = -1, after = -1;
                Player player = Player.m_localPlayer;
                // A revision newer than the local one means this client is behind, so it counts as
                // a mismatch and triggers a snapshot request rather than an old-revision result.
                if (!_hasSnapshot || session != _session || match != _matchId || revision > _revision) result = "state-mismatch";
                else if (!ZoneState.Running || ZoneState.Starting || !ZoneState.HasCurrent) result = "match-inactive";
                else if (revision < _revision) result = "old-revision";
                else if (sequence <= _lastDamageSequence) result = "duplicate";
                else if (player == null || player.GetZDOID() != character) result = "character-not-ready";
                else if (Math.Abs(ServerTime() - sent) > Math.Max(10, ZoneState.DamageTick * 3)) result = "expired";
                else
                {
                    // Reserve first, then mutate: duplicate packets cannot apply twice.
                    _lastDamageSequence = sequence;
                    result = ApplyAuthorizedZoneDamage(player, amount, out before, out after);
                    if (result == "applied") EnsureZoneFireVisual(player);
                }
                // Forces an immediate snapshot request on the next MaintainNetwork pass.
                if (result == "state-mismatch") { _snapshotNeeded = true; _nextSnapshotAt = 0; }
                Diagnose("damage-rx-" + result, "Damage RX sender=" + sender + " seq=" + sequence + " rev=" + revision + " result=" + result + " hp=" + before + "->" + after, warning: result != "applied" && result != "duplicate");
                ZPackage ack = new ZPackage();
                ack.Write(session); ack.Write(match); ack.Write(sequence); ack.Write(character); ack.Write(result); ack.Write(before); ack.Write(after);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDamageAck, ack);
            }
            catch (Exception e) { Diagnose("damage-rpc-error", "Damage RPC failed: " + e, warning: true); }
        }

        /// <summary>
        /// Applies damage as a direct health change, which bypasses armor, blocking and
        /// resistances. For a lethal hit it first stores a HitData as the last hit, then calls the
        /// game's death check once health reaches 0. With health 50 and damage 10 the result is 40
        /// and "applied". With health 8 and damage 10, health is set to 0 and the death check runs.
        /// A lethal hit is refused outright if either reflection handle is null.
        /// </summary>
        private static string ApplyAuthorizedZoneDamage(Player player, float damage, out float before, out float after)
        {
            before = after = -1;
            if (player == null || !player.IsOwner()) return "not-owner";
            if (player.IsDead()) return "dead";
            before = player.GetHealth();
            if (!Finite(before) || before <= 0) return "invalid-health";
            if (damage >= before && (CheckDeath == null || LastHit == null)) return "death-api-unavailable";
            if (damage >= before)
            {
                HitData hit = new HitData();
                hit.m_hitType = HitData.HitType.Undefined;
                hit.m_damage.m_damage = damage;
                hit.m_point = player.transform.position;
                LastHit.SetValue(player, hit);
            }
            // Health is floored at 0 before being written back.
            player.SetHealth(Mathf.Max(0f, before - damage));
            after = player.GetHealth();
            // Read back after SetHealth; if health did not drop, the change is reported instead of
            // assumed.
            if (after >= before) return "health-unchanged";
            if (after <= 0 && CheckDeath != null)
            {
                try { CheckDeath.Invoke(player, null); }
                catch (Exception e) { Instance?.Diagnose("death-error", "Health reached zero but death pipeline failed: " + e, warning: true); return "death-error"; }
            }
            return "applied";
        }

        /// <summary>
        /// Server-side damage ack handler, limited to one ack per peer every 0.05 s. An ack counts
        /// only if it matches the current session and match, is newer than the last ack and not
        /// beyond the last sent sequence, and names the same character. Then the outstanding-damage
        /// timer is cleared. A state-mismatch result makes the server re-send its state to that
        /// peer.
        /// </summary>
        private void RPC_DamageAck(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsConnectedPeer(sender)) return;
            if (!Allow(_rpcTimes, "damage-ack-" + sender, 0.05)) return;
            try
            {
                if (pkg == null || pkg.Size() > 256) throw new InvalidDataException("ack size");
                string session = pkg.ReadString(); long match = pkg.ReadLong(), seq = pkg.ReadLong(); ZDOID character = pkg.ReadZDOID();
                string result = pkg.ReadString(); float before = pkg.ReadSingle(), after = pkg.ReadSingle();
                if (session != _session || match != _matchId || !_peers.TryGetValue(sender, out var diag)) return;
                if (seq <= diag.LastDamageAck || seq > diag.LastDamageSent || character != diag.Character) return;
                if (!Finite(before) || !Finite(after) || result.Length > 64) throw new InvalidDataException("ack values");
                diag.LastDamageAck = seq; diag.FirstUnackedAt = -1;
                Diagnose("damage-ack-" + sender, "Damage ACK peer=" + sender + " seq=" + seq + " result=" + result + " hp=" + before + "->" + after,
                    warning: result != "applied" && result != "dead", interval: result == "applied" ? DiagnosticSeconds : 10);
                if (result == "state-mismatch") SendState(sender);
            }
            catch (Exception e) { Diagnose("ack-error", "Malformed damage ACK: " + e, warning: true); }
        }

        /// <summary>
        /// Runs on every process independently of damage RPCs. Once per damage tick of local time
        /// it shows the fire effect while the local player is outside the effective circle.
        /// </summary>
        private void ApplyLocalZoneVisual()
        {
            Player player = Player.m_localPlayer;
            if (!ZoneState.Running || ZoneState.Starting || !ZoneState.HasCurrent || player == null || player.IsDead()) return;
            if (LocalClock() < _nextVisualAt) return;
            _nextVisualAt = LocalClock() + ZoneState.DamageTick;
            if (DistanceXZ(player.transform.position, GetEffectiveCurrentCenter()) > GetEffectiveCurrentRadius())
                EnsureZoneFireVisual(player);
        }
        // Cosmetic only. SetHealth is the sole damage path; this never starts
        // StatusEffect damage/death handling. Reusing one instance avoids a
        // client allocation on every visual tick.
        private static StatusEffect _zoneFireVisual;
        /// <summary>
        /// Builds one reusable status effect that copies only the start and stop effects of the
        /// game's Burning effect and has an empty name and tooltip. Its lifetime is the damage tick
        /// plus 0.35 s, at least 0.5 s, refreshed on every call. A 2 s tick therefore gives 2.35 s,
        /// so the effect lasts until the next refresh while the player stays outside.
        /// </summary>
        private static void EnsureZoneFireVisual(Player player)
        {
            if (player == null || player.GetSEMan() == null || ObjectDB.instance == null) return;
            try
            {
                if (_zoneFireVisual == null)
                {
                    StatusEffect fire = ObjectDB.instance.GetStatusEffect("Burning".GetStableHashCode());
                    if (fire == null) { Instance.Diagnose("fire-missing", "Burning visual unavailable.", warning: true); return; }
                    _zoneFireVisual = ScriptableObject.CreateInstance<StatusEffect>();
                    _zoneFireVisual.name = "BR_ZoneFireVisual";
                    _zoneFireVisual.m_name = "";
                    _zoneFireVisual.m_tooltip = "";
                    _zoneFireVisual.m_ttl = Mathf.Max(0.5f, ZoneState.DamageTick + 0.35f);
                    _zoneFireVisual.m_startEffects = fire.m_startEffects;
                    _zoneFireVisual.m_stopEffects = fire.m_stopEffects;
                }
                // The lifetime is reassigned on every call, so a changed damage tick takes effect
                // without rebuilding the effect.
                _zoneFireVisual.m_ttl = Mathf.Max(0.5f, ZoneState.DamageTick + 0.35f);
                player.GetSEMan().AddStatusEffect(_zoneFireVisual, resetTime: true);
            }
            catch (Exception e) { Instance.Diagnose("fire-error", "Cosmetic zone fire failed: " + e.Message, warning: true); }
        }
        /// <summary>
        /// Answers a client's snapshot request with a state package, at most once per 2 s per peer.
        /// </summary>
        private void RPC_SnapshotRequest(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsConnectedPeer(sender) || !Allow(_rpcTimes, "snapshot-" + sender, 2)) return;
            Diagnose("snapshot-rx-" + sender, "Snapshot request RX peer=" + sender);
            SendState(sender);
        }

        /// <summary>
        /// Every call increments the revision, even when it only follows a refused control request,
        /// and sends the new state to every ready peer.
        /// </summary>
        private void BroadcastState()
        {
            _revision++;
            Diagnose("transition", "State transition match=" + _matchId + " rev=" + _revision + " " + ZoneState.Describe(), interval: 0);
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady()) SendState(peer.m_uid);
        }

        /// <summary>
        /// Package layout: protocol, session, match id, revision, serial, server time, then the
        /// ZoneState payload. The serial increments on every send across all targets, so each peer
        /// sees rising but not consecutive serials.
        /// </summary>
        private void SendState(long target)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || _session == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(_session);
            pkg.Write(_matchId);
            pkg.Write(_revision); pkg.Write(++_snapshotSerial); pkg.Write(ServerTime());
            ZoneState.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcState, pkg);
            Diagnose("state-tx-" + target, "State TX target=" + target + " rev=" + _revision + " serial=" + _snapshotSerial);
        }

        /// <summary>
        /// Client-side state receiver. It checks the protocol, a header with a 32-character session
        /// and non-negative values, and ordering against the last accepted snapshot. It then loads
        /// ZoneState, adopts the stamps and the clock pair used by ServerTime, and acks the server
        /// with session, revision and VERSION.
        /// </summary>
        private void RPC_State(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            if (!IsServerSender(sender)) { Diagnose("forged-state", "Rejected state sender=" + sender, warning: true); return; }
            try
            {
                if (pkg == null || pkg.Size() > 1024 || pkg.ReadInt() != Protocol) throw new InvalidDataException("state protocol/size");
                string session = pkg.ReadString();
                long match = pkg.ReadLong();
                long rev = pkg.ReadLong(), serial = pkg.ReadLong();
                double sent = pkg.ReadDouble();
                // 32 characters matches the Guid "N" format the server uses for its session.
                if (session.Length != 32 || match < 0 || rev < 0 || serial <= 0 || !Finite(sent) || sent < 0) throw new InvalidDataException("state header");
                // Once a session is adopted, states from a different session are refused until
                // ResetSession clears it.
                if (_hasSnapshot && session != _session) { Diagnose("state-session", "Unexpected server session; reconnect required.", warning: true); return; }
                // Drops reordered or older packages: the serial must be newer, and neither the
                // revision nor the match id may go backwards.
                if (_hasSnapshot && (serial <= _lastSnapshotSerial || rev < _revision || match < _matchId)) return;

                ZoneState.Read(pkg); // parse before committing any visible state
                bool revisionChanged = !_hasSnapshot || rev != _revision;
                // The server restarts its sequence at 0 for each match, so the duplicate filter is
                // reset when the match changes.
                if (!_hasSnapshot || match != _matchId) _lastDamageSequence = 0;
                _session = session; _matchId = match; _revision = rev; _lastSnapshotSerial = serial; _lastStateAt = _clockAtReceipt = LocalClock(); _serverClockAtReceipt = sent; _hasSnapshot = true; _snapshotNeeded = false;
                Diagnose("state-rx", "State RX sender=" + sender + " rev=" + rev + " serial=" + serial + " " + ZoneState.Describe(), interval: revisionChanged ? 0 : DiagnosticSeconds);
                ZPackage ack = new ZPackage();
                ack.Write(session); ack.Write(rev); ack.Write(VERSION);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcStateAck, ack);
            }
            catch (Exception e)
            {
                Diagnose("state-error", "State rejected without modifying current snapshot: " + e, warning: true);
                // A rejected state leaves the stored snapshot as it was and schedules an immediate
                // re-request.
                _snapshotNeeded = true; _nextSnapshotAt = 0;
            }
        }

        /// <summary>
        /// Server-side state ack handler, limited to one ack per peer every 0.2 s. It counts only
        /// acks from this session, with a revision no newer than the server's, from a peer
        /// reporting the same VERSION. AckRevision only ever increases, so a late ack for an older
        /// revision cannot lower it.
        /// </summary>
        private void RPC_StateAck(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsConnectedPeer(sender) || !Allow(_rpcTimes, "state-ack-" + sender, 0.2)) return;
            try
            {
                if (pkg == null || pkg.Size() > 128) throw new InvalidDataException("state ack size");
                string session = pkg.ReadString(); long rev = pkg.ReadLong(); string version = pkg.ReadString();
                if (session != _session || rev < 0 || rev > _revision || version != VERSION) return;
                if (!_peers.TryGetValue(sender, out var diag)) _peers[sender] = diag = new PeerDiagnostics();
                diag.AckRevision = Math.Max(diag.AckRevision, rev); diag.LastStateAckAt = LocalClock();
                Diagnose("state-ack-" + sender, "State ACK peer=" + sender + " rev=" + rev + " version=" + version);
            }
            catch (Exception e) { Diagnose("state-ack-error", "State ACK failed: " + e, warning: true); }
        }
        /// <summary>
        /// On a client with a snapshot this is the server time from the last accepted state plus
        /// the local time elapsed since then. Example: a state sent at 500 arriving at local time
        /// 100 gives 503 at local time 103. The server, and clients without a snapshot, use the
        /// local clock.
        /// </summary>
        internal static double ServerTime() =>
            ZNet.instance != null && !ZNet.instance.IsServer() && Instance != null && Instance._hasSnapshot
                ? Instance._serverClockAtReceipt + LocalClock() - Instance._clockAtReceipt : LocalClock();

        /// <summary>
        /// Horizontal distance only: height is ignored, so (3, y, 4) is 5 from the origin for any
        /// y.
        /// </summary>
        internal static float DistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        internal static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        /// <summary>
        /// Outside a shrink this is the stored center. During a shrink it moves linearly from the
        /// snapshotted start toward the next center as t = elapsed / ShrinkSeconds, clamped to
        /// 0..1; 90 s into a 180 s shrink gives t = 0.5, the midpoint.
        /// </summary>
        internal Vector3 GetEffectiveCurrentCenter()
        {
            if (ZoneState.Phase != ZonePhase.Shrinking || !ZoneState.HasNext) return ZoneState.CurrentCenter;
            float t = Mathf.Clamp01((float)((ServerTime() - ZoneState.PhaseStartedAt) / ZoneState.ShrinkSeconds));
            return Vector3.Lerp(ZoneState.ShrinkFromCenter, ZoneState.NextCenter, t);
        }

        /// <summary>
        /// Same interpolation as the center. 90 s into a 180 s shrink from 3000 to 1500, the radius
        /// is 2250.
        /// </summary>
        internal float GetEffectiveCurrentRadius()
        {
            if (ZoneState.Phase != ZonePhase.Shrinking || !ZoneState.HasNext) return ZoneState.CurrentRadius;
            float t = Mathf.Clamp01((float)((ServerTime() - ZoneState.PhaseStartedAt) / ZoneState.ShrinkSeconds));
            return Mathf.Lerp(ZoneState.ShrinkFromRadius, ZoneState.NextRadius, t);
        }

        /// <summary>
        /// Matches the English or native language name, or any value starting with "ru", all
        /// case-insensitively.
        /// </summary>
        private static bool IsRussianLanguage()
        {
            string language = GetSelectedGameLanguage();
            return !string.IsNullOrEmpty(language) &&
                   (language.Equals("Russian", StringComparison.OrdinalIgnoreCase) ||
                    language.Equals("Русский", StringComparison.OrdinalIgnoreCase) ||
                    language.StartsWith("ru", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the cached value for 2 s if it is non-empty. Otherwise it asks the game's
        /// localization singleton by reflection, then PlayerPrefs under "language" and then
        /// "Language", and finally the system language name.
        /// </summary>
        private static string GetSelectedGameLanguage()
        {
            if (!string.IsNullOrEmpty(_selectedLanguage) &&
                Time.realtimeSinceStartup < _nextLanguageProbeAt) return _selectedLanguage;
            _nextLanguageProbeAt = Time.realtimeSinceStartup + 2f;

            // Prefer the official API when available, then fall back to both
            // known PlayerPrefs keys.
            try
            {
                object localization = LocalizationInstance == null ? null : LocalizationInstance.GetValue(null, null);
                if (localization != null && SelectedLanguage != null &&
                    SelectedLanguage.Invoke(localization, null) is string language &&
                    !string.IsNullOrEmpty(language))
                    return _selectedLanguage = language;
            }
            catch (Exception e) { Instance?.Diagnose("language-error", "Language lookup failed: " + e.Message, warning: true); }

            string pref = PlayerPrefs.GetString("language", "");
            if (string.IsNullOrEmpty(pref)) pref = PlayerPrefs.GetString("Language", "");
            string result = string.IsNullOrEmpty(pref) ? Application.systemLanguage.ToString() : pref;
            _selectedLanguage = result;
            return result;
        }

        /// <summary>
        /// Picks the second string only when IsRussianLanguage matches, otherwise the first.
        /// </summary>
        private static string Localize(string english, string russian) => IsRussianLanguage() ? russian : english;

        /// <summary>
        /// Returns the cached HUD font when found. Otherwise it searches all loaded TMP font assets
        /// by name, at most once every 2 s, and returns TMP's default font until the named font
        /// appears.
        /// </summary>
        private static TMP_FontAsset GetValheimNorseBold()
        {
            if (_valheimNorseBold != null) return _valheimNorseBold;
            if (Instance != null && LocalClock() < Instance._nextFontProbe) return TMP_Settings.defaultFontAsset;
            if (Instance != null) Instance._nextFontProbe = LocalClock() + 2;
            foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font != null && font.name.Equals("Valheim-Norsebold", StringComparison.OrdinalIgnoreCase))
                {
                    _valheimNorseBold = font;
                    Instance.Diagnose("font-ready", "HUD font=" + font.name, interval: 0);
                    return font;
                }
            }
            Instance.Diagnose("font-pending", "Norsebold not yet loaded; default TMP font and retry are used.", warning: true, interval: 30);
            return TMP_Settings.defaultFontAsset;
        }

        private void DestroyHud()
        {
            if (_hudRoot != null) Destroy(_hudRoot);
            _hudRoot = null; _hudTitle = _hudTimer = _hudDanger = null;
        }

        /// <summary>
        /// Returns at once if the canvas and all three texts exist; otherwise everything is rebuilt
        /// from scratch. The root survives scene loads, draws as a screen overlay at sorting order
        /// 200, and its raycaster is disabled so the HUD does not intercept clicks.
        /// </summary>
        private void EnsureTmpHud()
        {
            if (_hudRoot != null && _hudRoot.GetComponent<Canvas>() != null && _hudTitle != null && _hudTimer != null && _hudDanger != null) return;
            DestroyHud();
            var root = new GameObject("XBR_TMP_HUD");
            DontDestroyOnLoad(root);

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 200;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            root.AddComponent<GraphicRaycaster>().enabled = false;
            _hudRoot = root;

            _hudTitle = CreateTmpText("Title", root.transform, 18);
            _hudTimer = CreateTmpText("Timer", root.transform, 18);
            _hudDanger = CreateTmpText("Danger", root.transform, 25);
            _hudDanger.color = new Color(1f, 0.35f, 0.15f, 1f);
        }

        /// <summary>
        /// Each text is bold, centered, white, does not wrap, and is not a raycast target. It uses
        /// the game font when available and TMP's default otherwise.
        /// </summary>
        private static TextMeshProUGUI CreateTmpText(string name, Transform parent, float size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset norseBold = GetValheimNorseBold();
            if (norseBold != null) text.font = norseBold;
            text.fontSize = size;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            return text;
        }

        /// <summary>
        /// Converts a rect with a top-left origin and y pointing down into a bottom-left-anchored
        /// RectTransform. With a screen height of 1080, a rect at y=253 and height 28 has yMax 281
        /// and lands at anchored y 799.
        /// </summary>
        private static void SetScreenRect(RectTransform rt, Rect screenRect)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
            rt.sizeDelta = new Vector2(screenRect.width, screenRect.height);
        }

        /// <summary>
        /// Each frame this hides the HUD when it is disabled or there is no local player, and
        /// rebuilds or re-enables it otherwise. It then chooses title and timer from the sync state
        /// and phase and places them just below the minimap. The danger line is shown only while
        /// the local player is alive and outside the effective circle during a running match.
        /// </summary>
        private void UpdateTmpHud()
        {
            if (!ShowHud.Value || ZNet.instance == null || Player.m_localPlayer == null)
            {
                if (_hudRoot != null) _hudRoot.SetActive(false);
                // An interval of -1 makes Diagnose use its default spacing.
                if (ZNet.instance != null) Diagnose("hud-hidden", "HUD hidden: ShowHud=" + ShowHud.Value + " localPlayer=" + (Player.m_localPlayer != null), interval: -1);
                return;
            }
            // A positive _nextHudAttempt, set after a HUD exception in Update, delays rebuilding.
            if (LocalClock() < _nextHudAttempt) return;
            EnsureTmpHud();
            _hudRoot.SetActive(true);

            Canvas canvas = _hudRoot.GetComponent<Canvas>();
            if (!canvas.enabled || !_hudTitle.enabled || !_hudTimer.enabled || !_hudDanger.enabled)
                Diagnose("hud-components-disabled", "Restoring disabled BR HUD rendering components.", warning: true, interval: 30);
            // Components are re-enabled on every frame, in case anything else disabled them.
            canvas.enabled = _hudTitle.enabled = _hudTimer.enabled = _hudDanger.enabled = true;

            TMP_FontAsset norseBold = GetValheimNorseBold();
            if (norseBold != null && _hudTitle.font != norseBold) _hudTitle.font = norseBold;
            if (norseBold != null && _hudTimer.font != norseBold) _hudTimer.font = norseBold;
            if (norseBold != null && _hudDanger.font != norseBold) _hudDanger.font = norseBold;

            double now = ServerTime();
            string title = null;
            string timer = null;

            if (!_hasSnapshot)
            {
                title = Localize("BATTLE ROYALE", "КОРОЛЕВСКАЯ БИТВА");
                timer = Localize("SYNCHRONIZING...", "СИНХРОНИЗАЦИЯ...");
            }
            else if (ZoneState.Starting)
            {
                title = Localize("BATTLE ROYALE", "КОРОЛЕВСКАЯ БИТВА");
                timer = Localize("MATCH STARTS IN ", "МАТЧ НАЧНЁТСЯ ЧЕРЕЗ ") + FormatSeconds((float)Math.Max(0, ZoneState.MatchStartAt - now));
            }
            else if (ZoneState.Running)
            {
                if (ZoneState.Phase == ZonePhase.Waiting && ZoneState.HasNext)
                {
                    title = Localize("ZONE SHRINKS IN", "СУЖЕНИЕ ЗОНЫ ЧЕРЕЗ");
                    timer = FormatSeconds(Mathf.Max(0f, ZoneState.WaitSecondsAtAssignment - (float)(now - ZoneState.PhaseStartedAt)));
                }
                else if (ZoneState.Phase == ZonePhase.Shrinking && ZoneState.HasNext)
                {
                    title = Localize("ZONE IS SHRINKING", "ЗОНА СУЖАЕТСЯ");
                    timer = FormatSeconds(Mathf.Max(0f, ZoneState.ShrinkSeconds - (float)(now - ZoneState.PhaseStartedAt)));
                }
                else title = Localize("BATTLE ROYALE", "КОРОЛЕВСКАЯ БИТВА");
            }

            bool visible = !string.IsNullOrEmpty(title);
            _hudTitle.gameObject.SetActive(visible);
            _hudTimer.gameObject.SetActive(visible && !string.IsNullOrEmpty(timer));
            if (visible)
            {
                // Falls back to a 300×70 rect near the top right of the screen when the minimap
                // rect is unavailable.
                if (!MinimapUpdatePatch.TryGetSmallMinimapScreenRect(Minimap.instance, out Rect minimap))
                    minimap = new Rect(Screen.width - 320, 245, 300, 70);
                // The title is at least 300 px wide and at most the screen width, right-aligned
                // with the minimap, and starts 8 px below it. The top is clamped so both lines (72
                // px) stay on screen. On a 1920×1080 screen with the minimap at x 1600..1900 and y
                // 10..210, the width is 300, x is 1600 and the top is 218.
                float width = Mathf.Min(Mathf.Max(300f, minimap.width), Screen.width);
                float x = Mathf.Clamp(minimap.xMax - width, 0f, Mathf.Max(0f, Screen.width - width));
                float top = Mathf.Clamp(minimap.yMax + 8f, 0f, Mathf.Max(0f, Screen.height - 72f));
                SetScreenRect(_hudTitle.rectTransform, new Rect(x, top, width, 28f));
                SetScreenRect(_hudTimer.rectTransform, new Rect(x, top + 27f, width, 34f));
                _hudTitle.text = title;
                _hudTimer.text = timer ?? "";
            }
            // Compared with the previous status so a change is logged immediately, while an
            // unchanged status is logged only every summary interval.
            string status = "snapshot=" + _hasSnapshot + " phase=" + ZoneState.Phase + " title=" + visible +
                " timer=" + !string.IsNullOrEmpty(timer) + " font=" + (_hudTimer.font == null ? "missing" : _hudTimer.font.name);
            Diagnose("hud-status", "HUD " + status + " screen=" + Screen.width + "x" + Screen.height + " rev=" + _revision +
                " rootActive=" + _hudRoot.activeInHierarchy + " timerEnabled=" + _hudTimer.isActiveAndEnabled +
                " timerRect=" + _hudTimer.rectTransform.rect + " canvasEnabled=" + _hudRoot.GetComponent<Canvas>().enabled,
                interval: status == _lastHudStatus ? DiagnosticSeconds : 0);
            _lastHudStatus = status;
            if (_hudTimer.font == null) Diagnose("hud-no-font", "HUD has no usable font; waiting for assets.", warning: true, interval: 30);

            // Uses the interpolated zone, so the warning follows the circle as it shrinks.
            bool danger = ZoneState.Running && ZoneState.HasCurrent && !Player.m_localPlayer.IsDead() &&
                          DistanceXZ(Player.m_localPlayer.transform.position, GetEffectiveCurrentCenter()) > GetEffectiveCurrentRadius();
            _hudDanger.gameObject.SetActive(danger);
            if (danger)
            {
                SetScreenRect(_hudDanger.rectTransform, new Rect(Screen.width / 2f - 350, Screen.height * 0.70f, 700, 45));
                _hudDanger.text = Localize("YOU ARE OUTSIDE THE SAFE ZONE!", "ВЫ ВНЕ БЕЗОПАСНОЙ ЗОНЫ!");
            }
        }

        /// <summary>
        /// Rounds up to whole seconds and prints minutes:seconds: 61.2 becomes 62, shown as
        /// "01:02". Minutes do not wrap at 60, so 3600 s shows as "60:00".
        /// </summary>
        private static string FormatSeconds(float value)
        {
            int total = Mathf.CeilToInt(value);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }
        /// <summary>
        /// The last HUD status string, compared in UpdateTmpHud to detect changes.
        /// </summary>
        private string _lastHudStatus;
        /// <summary>
        /// Zone circles on the map are drawn during Unity's GUI pass.
        /// </summary>
        private void OnGUI()
        {
            if (Minimap.instance != null) MinimapUpdatePatch.DrawZoneCircles(Minimap.instance);
        }
        /// <summary>
        /// Returns false only for lines that are not a "br" command. Once recognised, it returns
        /// true, printing help, status, usage or an error. Control subcommands become SendRequest
        /// calls; "here" and "nexthere" use the local player's position. A missing radius is sent
        /// as 0, which the server replaces with its configured default.
        /// </summary>
        internal static bool HandleCommand(Terminal terminal, string line)
        {
            if (Instance == null || string.IsNullOrWhiteSpace(line)) return false;
            string[] args = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || !args[0].Equals("br", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                if (args.Length == 1 || args[1].Equals("help", StringComparison.OrdinalIgnoreCase))
                { terminal.AddString("br start | stop | toggle | status | zone <x> <z> [r] | next <x> <z> [r] | here [r] | nexthere [r] | cancelnext"); return true; }

                string sub = args[1].ToLowerInvariant();
                if (sub == "status")
                { terminal.AddString(ZoneState.Describe() + " snapshot=" + Instance._hasSnapshot + " rev=" + Instance._revision + " stateAge=" + (ZNet.instance != null && ZNet.instance.IsServer() ? "N/A(server)" : !Instance._hasSnapshot ? "N/A(no snapshot)" : (LocalClock() - Instance._lastStateAt).ToString("F1"))); return true; }
                if (sub == "start" || sub == "stop" || sub == "toggle" || sub == "cancelnext")
                { Instance.SendRequest(sub); return true; }
                if (sub == "here" || sub == "nexthere")
                {
                    if (Player.m_localPlayer == null) { terminal.AddString("No local player."); return true; }
                    float radius = args.Length >= 3 ? ParseFloat(args[2]) : 0f;
                    Instance.SendRequest(sub == "here" ? "zone" : "next", Player.m_localPlayer.transform.position, radius);
                    return true;
                }
                if (sub == "zone" || sub == "next")
                {
                    if (args.Length < 4) { terminal.AddString("Usage: br " + sub + " <x> <z> [radius]"); return true; }
                    float x = ParseFloat(args[2]), z = ParseFloat(args[3]);
                    float radius = args.Length >= 5 ? ParseFloat(args[4]) : 0f;
                    Instance.SendRequest(sub, new Vector3(x, 0, z), radius);
                    return true;
                }
                terminal.AddString("Unknown BR command. Type: br help");
            }
            catch (Exception e) { terminal.AddString("BR error: " + e.Message); }
            return true;
        }
        /// <summary>
        /// Accepts a comma as the decimal separator by replacing it with a dot before parsing with
        /// the invariant culture, so "12,5" gives 12.5. Bad or non-finite input throws
        /// FormatException, which HandleCommand catches and prints.
        /// </summary>
        private static float ParseFloat(string s)
        {
            if (!float.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float value) || !Finite(value))
                throw new FormatException("Invalid number: " + s);
            return value;
        }
    }
}

/*
 * Runs a server-authoritative battle royale mode. The server keeps match and zone state in
 * ZoneState, advances the waiting and shrinking phases in FixedUpdate, and pushes versioned State
 * packets to every ready peer, which clients apply and acknowledge. On each damage tick the server
 * checks each non-exempt peer's character ZDO against the interpolated circle and routes a
 * ZoneDamage RPC to the owning client. That client checks session, match, revision and sequence
 * before lowering health, then answers with an ack. Update ties together config hot reload,
 * session tracking, forced PvP, presence logging, damage and the TextMeshPro HUD, all sharing
 * instance state that ResetSession clears.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimBattleRoyale
{
    /// <summary>
    /// Authoritative listen/dedicated-server design.
    ///
    /// The server owns match state and assigns safe zones. Every connected client applies
    /// the same state. The server damages non-exempt players outside the current circle.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public sealed class ValheimBattleRoyalePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflection handles to non-public game members, resolved once when the type loads. Any of
        /// them may be null if the member is absent, so each use checks for null before calling
        /// GetValue or Invoke.
        /// </summary>
        private static readonly FieldInfo AdminListField = AccessTools.Field(typeof(ZNet), "m_adminList");
        private static readonly MethodInfo AdminContains = AccessTools.Method(typeof(ZNet), "ListContainsId", new[] { typeof(SyncedList), typeof(string) });
        private static readonly MethodInfo CheckDeath = AccessTools.Method(typeof(Character), "CheckDeath", Type.EmptyTypes);
        private static readonly FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");
        /// <summary>
        /// The localization type is looked up without throwing. When it is absent, the two handles
        /// below stay null and the language falls back to PlayerPrefs or the system language.
        /// </summary>
        private static readonly Type LocalizationType = Type.GetType("Localization, assembly_guiutils", false);
        private static readonly MethodInfo SelectedLanguage = LocalizationType == null ? null : AccessTools.Method(LocalizationType, "GetSelectedLanguage", Type.EmptyTypes);
        private static readonly PropertyInfo LocalizationInstance = LocalizationType == null ? null : AccessTools.Property(LocalizationType, "instance");
        /// <summary>
        /// Per-player memory of the last inside/outside sample, used only to throttle presence log
        /// lines.
        /// </summary>
        internal sealed class ZonePresence
        {
            internal bool Known;
            internal bool Outside;
            internal double LastLog = double.NegativeInfinity;
            /// <summary>
            /// Returns true when a line should be logged: on the first sample, on any change, or
            /// once the interval has passed. The interval is 5 s outside or 10 s inside with
            /// diagnostics on, and 30 s otherwise. entered is true only for a known
            /// outside-to-inside change. Example with diagnostics on: outside at t=0 logs, outside
            /// again at t=3 does not (3 &lt; 5), inside at t=4 logs with entered=true.
            /// </summary>
            internal bool Observe(bool outside, bool diagnostics, double now, out bool entered)
            {
                entered = Known && Outside && !outside;
                bool changed = !Known || Outside != outside; Known = true; Outside = outside;
                double interval = diagnostics ? (outside ? 5 : 10) : 30;
                if (!changed && now - LastLog < interval) return false; LastLog = now; return true;
            }
        }
        /// <summary>
        /// Server-side bookkeeping for one peer's state and damage handshake. AckRevision -1 means
        /// no valid State ack yet, and damage to that peer is deferred until one arrives.
        /// FirstUnackedAt -1 means no damage packet is outstanding.
        /// </summary>
        private sealed class PeerDiagnostics
        {
            internal long LastDamageSent, LastDamageAck;
            internal long AckRevision = -1;
            internal double LastStateAckAt, FirstUnackedAt = -1;
            internal ZDOID Character;
            /// <summary>
            /// Captured when the entry is created, so the 15 s no-ack warnings are measured from
            /// the first time the server tracked the peer.
            /// </summary>
            internal double FirstSeenAt = LocalClock();
        }
        public const string GUID = "com.obdeza.ValheimBattleRoyale";
        public const string NAME = "Valheim Battle Royale";
        public const string VERSION = "1.1.1";
        /// <summary>
        /// Written first in every State packet. A client rejects any packet whose protocol number
        /// differs from its own.
        /// </summary>
        const int Protocol = 111;
        /// <summary>
        /// All six routed RPC names share one prefix. IsBattleRoyaleMethod and AcceptIngress
        /// compare incoming method hashes against the stable hashes of these names.
        /// </summary>
        const string RpcRequest = "XBR111_Request";
        const string RpcState = "XBR111_State";
        const string RpcSnapshotRequest = "XBR111_SnapshotRequest";
        const string RpcStateAck = "XBR111_StateAck";
        const string RpcZoneDamage = "XBR111_ZoneDamage";
        const string RpcDamageAck = "XBR111_DamageAck";
        private static TMP_FontAsset _valheimNorseBold;
        // Monotonic local clock; never compare realtimeSinceStartup across different game sessions.
        static double LocalClock() { return Time.realtimeSinceStartupAsDouble; }
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Static helpers such as ServerTime and
        /// ApplyAuthorizedZoneDamage reach instance state through it.
        /// </summary>
        internal static ValheimBattleRoyalePlugin Instance;
        internal static ManualLogSource Log;
        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Set to 1 from watcher callbacks, which can run off the main thread, and consumed with
        /// Interlocked.Exchange in Update. _reloadAt then delays the reload.
        /// </summary>
        private int _reloadPending;
        double _reloadAt = -1;

        internal ConfigEntry<KeyboardShortcut> StartHotkey, PlaceZoneHotkey, CancelZoneHotkey;
        internal ConfigEntry<float> StartCountdown, InitialRadius, NextRadiusMultiplier, MinimumRadius,
            WaitBeforeShrink, ShrinkDuration, OutsideDamage, DamageInterval;
        private ConfigEntry<string> ExemptSteamIds;
        internal ConfigEntry<bool> RequireNextInsideCurrent, ShowHud;
        internal ConfigEntry<float> OutsideWarningTopPercent, OutsideWarningFontSize;
        /// <summary>
        /// Parsed SteamID64 set. _exemptConfig holds the raw string it was built from, so the list
        /// is parsed again only when the config text changes.
        /// </summary>
        readonly HashSet<string> _exemptIds = new HashSet<string>(StringComparer.Ordinal);
        string _exemptConfig;
        /// <summary>
        /// On the host this comes from IsExempt on its own uid. On a client it is the flag the
        /// server writes into each State packet.
        /// </summary>
        bool _localExempt;
        readonly Dictionary<long, ZonePresence> _presence = new Dictionary<long, ZonePresence>();

        /// <summary>
        /// _nextServerDamageAt is in ServerTime seconds, while the visual, sync, snapshot and
        /// presence timers use LocalClock. The two receipt fields pair a local instant with the
        /// server clock for ServerTime.
        /// </summary>
        double _nextServerDamageAt, _nextVisualAt, _nextSyncAt, _nextSnapshotAt, _lastStateAt;
        double _clockAtReceipt, _serverClockAtReceipt, _nextHudAttempt, _nextFontProbe, _nextPresenceCheck;
        ZNet _network;
        ZRoutedRpc _registeredRouter;
        /// <summary>
        /// _revision rises on every server BroadcastState and clients copy it. _snapshotSerial
        /// rises on every single SendState. _matchId rises on both start and stop, which
        /// invalidates damage packets and acks from the previous match.
        /// </summary>
        long _serverPeerId, _revision, _snapshotSerial, _lastSnapshotSerial, _matchId;
        /// <summary>
        /// The server numbers damage ticks. A client stores the highest sequence it applied, to
        /// reject duplicates within a match.
        /// </summary>
        long _damageSequence, _lastDamageSequence;
        /// <summary>
        /// A 32-character hex GUID created per server session and adopted by clients from their
        /// first accepted State packet.
        /// </summary>
        string _session;
        /// <summary>
        /// The server is its own source, so it sets _hasSnapshot as soon as a session exists. A
        /// client sets it only after accepting a State packet. _snapshotNeeded forces the next
        /// snapshot request regardless of heartbeat age.
        /// </summary>
        bool _hasSnapshot, _snapshotNeeded;

        GameObject _hudRoot;
        TextMeshProUGUI _hudTitle, _hudTimer, _hudDanger;
        Player _pvpPlayer;
        /// <summary>
        /// _previousPvp is the player's PvP flag before the match forced it on, and RestorePvp puts
        /// it back. _pvpNoticeShown lets the first forced-on notice through and suppresses repeats.
        /// </summary>
        bool _pvpCaptured, _previousPvp, _pvpNoticeShown;
        /// <summary>
        /// True only while RestorePvp calls SetPVP, so AllowPvpNotice passes the resulting
        /// notification instead of suppressing it.
        /// </summary>
        internal bool _restoringPvp;
        /// <summary>
        /// One shared cosmetic status effect, created lazily from the game's Burning effect and
        /// destroyed on session reset or plugin unload.
        /// </summary>
        static StatusEffect _zoneFireVisual;
        string _lastHudStatus;
        /// <summary>
        /// Next-allowed times per key, used by Allow. _logTimes throttles log lines and _rpcTimes
        /// throttles incoming RPCs per sender.
        /// </summary>
        readonly Dictionary<string, double> _logTimes = new Dictionary<string, double>();
        readonly Dictionary<string, double> _rpcTimes = new Dictionary<string, double>();
        readonly Dictionary<long, PeerDiagnostics> _peers = new Dictionary<long, PeerDiagnostics>();
        private ConfigEntry<bool> DiagnosticLogging;
        private ConfigEntry<float> DiagnosticInterval;

        double DiagnosticSeconds
        {
            // NaN or infinite values fall back to 30 s, and the result is clamped to 5–300 s.
            get { return SafeNumber(DiagnosticInterval.Value, 30f, 5f, 300f); }
        }

        /// <summary>
        /// Damage keys are always logged as info, even with diagnostics off: every 5 s with
        /// diagnostics on, otherwise every 30 s. Other info lines need DiagnosticLogging. Warnings
        /// always pass and default to 10 s. Example: "damage-tx-42" with diagnostics off logs at
        /// most once per 30 s for that peer.
        /// </summary>
        internal void Diagnose(string key, string message, bool warning = false, double interval = -1)
        {
            bool compactDamageLog = key.StartsWith("damage-tx-", StringComparison.Ordinal)
                || key.StartsWith("damage-rx-", StringComparison.Ordinal)
                || key.StartsWith("damage-ack-", StringComparison.Ordinal)
                || key == "damage-local";
            if (compactDamageLog && !warning) interval = DiagnosticLogging.Value ? 5 : 30;
            if (!warning && !DiagnosticLogging.Value && !compactDamageLog) return;
            // A negative interval means unspecified. Zero lets every call through, which
            // transitions and registrations rely on.
            if (interval < 0) interval = warning ? 10 : DiagnosticSeconds;
            // Throttling is per key, so keys suffixed with a peer id limit each peer separately.
            if (!Allow(_logTimes, key, interval)) return;
            string side = ZNet.instance == null ? "offline" : ZNet.instance.IsServer() ? "server" : "client";
            string text = "[BR111 " + side + "] " + message;
            if (warning) Log.LogWarning(text); else Log.LogInfo(text);
        }

        /// <summary>
        /// Returns true and records now + interval as the key's next allowed time. It returns false
        /// before that time. Once 512 keys exist, new keys are refused, but existing keys keep
        /// working.
        /// </summary>
        static bool Allow(Dictionary<string, double> times, string key, double interval)
        {
            double now = LocalClock(), next;
            if (times.TryGetValue(key, out next) && now < next) return false;
            if (times.Count >= 512 && !times.ContainsKey(key)) return false; times[key] = now + interval; return true;
        }

        internal static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        internal static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        internal static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        /// <summary>
        /// NaN or infinity is replaced by the fallback before clamping. For example, SafeNumber(-5,
        /// 10, 0, 100000) gives 0, and SafeNumber(NaN, 10, 0, 100000) gives 10.
        /// </summary>
        static float SafeNumber(float value, float fallback, float min, float max) { return Mathf.Clamp(Finite(value) ? value : fallback, min, max); }
        /// <summary>
        /// A character with no stored health record is not skipped. Only a dead flag, or a stored
        /// health that is non-finite or at most zero, skips it.
        /// </summary>
        internal static bool SkipDamageForHealth(bool dead, bool hasHealth, float health) { return dead || (hasHealth && (!Finite(health) || health <= 0f)); }
        internal static bool IsBattleRoyaleMethod(int hash) { return hash == RpcRequest.GetStableHashCode() || hash == RpcState.GetStableHashCode() || hash == RpcSnapshotRequest.GetStableHashCode() || hash == RpcStateAck.GetStableHashCode() || hash == RpcZoneDamage.GetStableHashCode() || hash == RpcDamageAck.GetStableHashCode(); }
        /// <summary>
        /// Pure rule used by ValidateIngress. The transport peer must be ready, its uid must equal
        /// the claimed sender, the target must be this process, and no target ZDO may be set. The
        /// server accepts only the four client-to-server methods. A client accepts only State and
        /// ZoneDamage, and only over its server connection.
        /// </summary>
        internal static bool AcceptIngress(bool server, bool ready, bool serverConnection, long actualPeer,
            long claimedPeer, long target, long local, bool globalTarget, int method)
        {
            if (!ready || actualPeer != claimedPeer || target != local || !globalTarget) return false;
            if (server) return method == RpcRequest.GetStableHashCode() || method == RpcSnapshotRequest.GetStableHashCode()
                || method == RpcStateAck.GetStableHashCode() || method == RpcDamageAck.GetStableHashCode();
            return serverConnection && (method == RpcState.GetStableHashCode() || method == RpcZoneDamage.GetStableHashCode());
        }
        /// <summary>
        /// Peeks the routed RPC header: message id (discarded), sender, target, target ZDO and
        /// method hash. Packets for other mods' or the game's methods return true untouched.
        /// Malformed headers return false. The finally rewinds the package, so later reads start
        /// where they did before this check.
        /// </summary>
        internal bool ValidateIngress(ZRpc transport, ZPackage package)
        {
            if (package == null) return false;
            int start = package.GetPos();
            try
            {
                package.ReadLong(); long claimed = package.ReadLong(), target = package.ReadLong();
                ZDOID targetZdo = package.ReadZDOID(); int method = package.ReadInt();
                if (!IsBattleRoyaleMethod(method)) return true;
                ZNet net = ZNet.instance; ZNetPeer peer = null;
                // The sending peer is found by matching its ZRpc object by reference to the
                // transport the packet arrived on, not by the uid the packet claims.
                if (net != null && transport != null) foreach (ZNetPeer p in net.GetPeers()) if (ReferenceEquals(p.m_rpc, transport)) { peer = p; break; }
                bool ok = net != null && peer != null && AcceptIngress(net.IsServer(), peer.IsReady(), !net.IsServer() && ReferenceEquals(peer, net.GetServerPeer()), peer.m_uid, claimed, target, ZNet.GetUID(), targetZdo.IsNone(), method);
                if (!ok) Diagnose("rpc-ingress-rejected", "Rejected BR RPC: transport identity, direction or target mismatch; claimed=" + claimed + " method=" + method, true, 10);
                return ok;
            }
            catch (Exception exception) { Diagnose("rpc-header-invalid", "Rejected malformed routed RPC header: " + exception.GetType().Name, true, 10); return false; }
            finally { package.SetPos(start); }
        }
        /// <summary>
        /// On the server, only calls from itself (the in-process SendRequest path) count as
        /// server-sent. On a client, only the ready server peer's uid counts.
        /// </summary>
        bool IsServerSender(long sender)
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null && peer.IsReady() && sender == peer.m_uid;
        }
        bool IsConnectedPeer(long sender) { ZNetPeer p = ZNet.instance == null ? null : ZNet.instance.GetPeer(sender); return p != null && p.IsReady(); }

        /// <summary>
        /// Config is bound before the watcher starts and before Harmony patches apply, so patched
        /// code finds the entries populated.
        /// </summary>
        void Awake()
        {
            Instance = this; Log = Logger; BindConfig();
            SetupConfigWatcher();
            _harmony = new Harmony(GUID); _harmony.PatchAll();
            Log.LogInfo(NAME + " " + VERSION + " loaded.");
        }

        /// <summary>
        /// Tears down in reverse: HUD, PvP restore (discarding the capture if no player remains),
        /// minimap resources, the cosmetic effect, the watcher, then this plugin's patches.
        /// </summary>
        void OnDestroy()
        {
            if (_hudRoot != null) { Destroy(_hudRoot); _hudRoot = null; }
            RestorePvp(true);
            MinimapUpdatePatch.Cleanup();
            if (_zoneFireVisual != null) Destroy(_zoneFireVisual);
            _zoneFireVisual = null;
            if (_watcher != null) { _watcher.Dispose(); _watcher = null; }
            if (_harmony != null) _harmony.UnpatchSelf();
            Instance = null;
        }

        /// <summary>
        /// Binds every config entry. Server-side damage and timing entries are still clamped with
        /// SafeNumber wherever they are read, because file edits can hold any value.
        /// </summary>
        void BindConfig()
        {
            StartHotkey = Config.Bind("Controls", "StartHotkey", new KeyboardShortcut(KeyCode.F7), "Start/stop match request from an admin client.");
            PlaceZoneHotkey = Config.Bind("Controls", "PlaceZoneHotkey", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftShift), "Place or move a zone on the large map. Mouse0 = left mouse button; Mouse1 = right mouse button; Mouse2 = middle mouse button (wheel click). Example: Mouse0 + LeftShift.");
            CancelZoneHotkey = Config.Bind("Controls", "CancelZoneHotkey", new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftControl), "Cancel the next/current zone on the large map. Mouse0 = left mouse button; Mouse1 = right mouse button; Mouse2 = middle mouse button (wheel click). Example: Mouse0 + LeftControl.");
            StartCountdown = Config.Bind("Match", "StartCountdown", 10f, "Seconds between admin start and actual match start. Damage is disabled during this countdown.");
            InitialRadius = Config.Bind("Zone", "InitialRadius", 3000f, "Initial safe-zone radius used by Shift+LeftClick / br zone when radius is omitted.");
            NextRadiusMultiplier = Config.Bind("Zone", "NextRadiusMultiplier", 0.5f, "Next-zone radius as a multiplier of the current radius. 0.5 = 50%. Used when an explicit radius is not supplied.");
            MinimumRadius = Config.Bind("Zone", "MinimumRadius", 25f, "Minimum automatically calculated next-zone radius.");
            WaitBeforeShrink = Config.Bind("Zone", "WaitBeforeShrink", 300f, "Seconds from assigning the next safe zone until shrinking starts.");
            ShrinkDuration = Config.Bind("Zone", "ShrinkDuration", 180f, "Seconds used to move/shrink from current zone to next zone.");
            RequireNextInsideCurrent = Config.Bind("Zone", "RequireNextZoneInsideCurrent", true, "Reject a next circle that is not fully inside the current circle.");
            OutsideDamage = Config.Bind("Damage", "OutsideDamage", 10f, "Direct health removed per tick outside the current safe zone. Bypasses armor, blocking and elemental resistances.");
            DamageInterval = Config.Bind("Damage", "DamageInterval", 2f, "Seconds between damage ticks.");
            ExemptSteamIds = Config.Bind("Administration", "ExemptSteamIds", "", "Server-only comma-separated SteamID64 list. Listed players are exempt from zone damage, forced PvP and personal zone effects. Does not grant admin permissions.");
            ShowHud = Config.Bind("UI", "ShowHud", true, "Show match/zone/timer information on screen.");
            // Although these entries declare acceptable ranges, UpdateTmpHud clamps them again
            // before use.
            OutsideWarningTopPercent = Config.Bind("UI", "OutsideWarningTopPercent", 20f, new ConfigDescription("Outside-zone warning center measured from the top as a percentage of screen height (0-100). Clamped to keep the text on screen. Client-local setting.", new AcceptableValueRange<float>(0f, 100f)));
            OutsideWarningFontSize = Config.Bind("UI", "OutsideWarningFontSize", 25f, new ConfigDescription("Outside-zone warning font size (12-100). Client-local setting.", new AcceptableValueRange<float>(12f, 100f)));
            DiagnosticLogging = Config.Bind("Diagnostics", "Enabled", true,
                "Log RPC, zone, HUD and damage summaries. Warnings remain enabled.");
            DiagnosticInterval = Config.Bind("Diagnostics", "SummaryInterval", 30f,
                "Seconds between repeated diagnostic summaries (5..300). Warnings are limited separately.");
        }

        /// <summary>
        /// Watches only the plugin's own config file. Each event just sets the pending flag, and
        /// the reload itself happens on the main thread in Update.
        /// </summary>
        void SetupConfigWatcher()
        {
            try
            {
                string path = Config.ConfigFilePath;
                // If the path has no directory part, the BepInEx config directory is watched
                // instead.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path) ?? Paths.ConfigPath, Path.GetFileName(path));
                _watcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.FileName;
                _watcher.Changed += delegate { Interlocked.Exchange(ref _reloadPending, 1); };
                _watcher.Created += delegate { Interlocked.Exchange(ref _reloadPending, 1); };
                _watcher.Renamed += delegate { Interlocked.Exchange(ref _reloadPending, 1); };
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception exception) { Log.LogWarning("Config watcher unavailable: " + exception); }
        }

        /// <summary>
        /// Per-frame driver. Each stage sits in its own try block, so a failure in reload,
        /// networking, gameplay or HUD does not stop the others for that frame.
        /// </summary>
        void Update()
        {
            // Every file event pushes the reload 0.35 s past the latest event, so a burst of
            // writes produces a single reload.
            if (Interlocked.Exchange(ref _reloadPending, 0) != 0) _reloadAt = LocalClock() + 0.35;
            if (_reloadAt > 0 && LocalClock() >= _reloadAt) { _reloadAt = -1;
                try { Config.Reload();
                    // A server re-copies damage settings and broadcasts, which raises the revision
                    // so clients pick up the change.
                    if (ZNet.instance != null && ZNet.instance.IsServer()) { SyncServerSettings(); BroadcastState(); }
                    Diagnose("config", "Configuration reloaded.");
                } catch (Exception exception) { Diagnose("config-error", "Config reload failed: " + exception, true); }
            }
            try { MaintainNetwork(); } catch (Exception exception) { Diagnose("network-error", "Network update failed: " + exception, true); }
            if (ZNet.instance != null && ZRoutedRpc.instance != null)
            {
                try
                {
                    // A host has no State packet for itself, so its own exemption is computed
                    // directly every frame.
                    if (ZNet.instance.IsServer() && Player.m_localPlayer != null) SetLocalExemption(IsExempt(ZNet.GetUID()));
                    UpdatePvp(); UpdateZonePresence();
                    if (Player.m_localPlayer != null && !IsTextInputActive())
                    {
                        // The start hotkey is ignored while chat, console, menus or other text
                        // inputs are focused, so typing cannot toggle the match.
                        if (StartHotkey.Value.IsDown()) SendRequest("toggle");
                    }
                    // Only the server applies damage. The cosmetic fire runs on every side.
                    if (ZNet.instance.IsServer()) ApplyServerDamage();
                    ApplyLocalZoneVisual();
                }
                catch (Exception exception) { Diagnose("gameplay-error", "Gameplay update failed: " + exception, true); }
            }
            try { UpdateTmpHud(); }
            catch (Exception exception) { Diagnose("hud-error", "HUD update failed; recreation scheduled: " + exception, true); DestroyHud(); _nextHudAttempt = LocalClock() + 1.0; }
        }

        /// <summary>
        /// Clears everything tied to one network session or server connection. Pass false for
        /// resetRouter when the same ZRoutedRpc remains, so handlers are not registered twice.
        /// </summary>
        void ResetSession(bool resetRouter = true)
        {
            RestorePvp(true); ZoneState.Reset(); if (resetRouter) _registeredRouter = null;
            _serverPeerId = _revision = _snapshotSerial = _lastSnapshotSerial = _matchId = 0;
            _damageSequence = _lastDamageSequence = 0; _localExempt = false; _hasSnapshot = false; _snapshotNeeded = true; _session = null;
            _nextSyncAt = _nextSnapshotAt = _nextServerDamageAt = _nextVisualAt = _lastStateAt = 0;
            _peers.Clear(); _rpcTimes.Clear(); _logTimes.Clear();
            _presence.Clear(); _nextPresenceCheck = 0; _valheimNorseBold = null; _nextFontProbe = 0; _lastHudStatus = null;
            DestroyHud();
            if (_zoneFireVisual != null) Destroy(_zoneFireVisual); _zoneFireVisual = null;
        }

        /// <summary>
        /// Tracks session identity and drives sync. The server resends state as a heartbeat, and a
        /// client requests snapshots whenever its state is missing, flagged or stale.
        /// </summary>
        void MaintainNetwork()
        {
            ZNet net = ZNet.instance; ZRoutedRpc router = ZRoutedRpc.instance;
            // A new ZNet instance or a replaced router means a new session. All cached state is
            // dropped before anything is registered or sent.
            if (!ReferenceEquals(_network, net) || (_registeredRouter != null && !ReferenceEquals(_registeredRouter, router)))
            {
                // The router flag resets only when the router object changed, which forces
                // re-registration below.
                ResetSession(!ReferenceEquals(_registeredRouter, router));
                _network = net;
                // A server owns the truth, so it gets a fresh session id and counts as holding a
                // snapshot at once.
                if (net != null && net.IsServer()) { _session = Guid.NewGuid().ToString("N"); _hasSnapshot = true; SyncServerSettings(); }
            }
            if (net == null || router == null) return;

            // Registration happens once per router instance. _registeredRouter records which one
            // already has the handlers.
            if (!ReferenceEquals(_registeredRouter, router))
            {
                router.Register<ZPackage>(RpcRequest, RPC_Request);
                router.Register<ZPackage>(RpcState, RPC_State);
                router.Register(RpcSnapshotRequest, RPC_SnapshotRequest);
                router.Register<ZPackage>(RpcStateAck, RPC_StateAck);
                router.Register<ZPackage>(RpcZoneDamage, RPC_ZoneDamage);
                router.Register<ZPackage>(RpcDamageAck, RPC_DamageAck);
                _registeredRouter = router;
                Diagnose("registered", "RPC registered; protocol=" + Protocol + " uid=" + ZNet.GetUID(), false, 0);
            }

            double now = LocalClock();
            if (net.IsServer())
            {
                if (_session == null) { _session = Guid.NewGuid().ToString("N"); _hasSnapshot = true; SyncServerSettings(); }
                // The heartbeat runs every 5 s and resends the full state to each ready peer,
                // which keeps clients under their 12 s staleness threshold.
                if (now < _nextSyncAt) return;
                _nextSyncAt = now + 5.0;

                HashSet<long> current = new HashSet<long>();
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    if (!peer.IsReady()) continue;
                    current.Add(peer.m_uid);
                    PeerDiagnostics diagnostics; if (!_peers.TryGetValue(peer.m_uid, out diagnostics)) { diagnostics = new PeerDiagnostics(); _peers[peer.m_uid] = diagnostics; Diagnose("join-" + peer.m_uid, "Ready peer=" + peer.m_uid + " character=" + peer.m_characterID, false, 0); }
                    SendState(peer.m_uid);
                    // Warns if a peer never acknowledged within 15 s of first being seen, or its
                    // last ack is older than 15 s. This usually means a different mod version.
                    if ((diagnostics.AckRevision < 0 && now - diagnostics.FirstSeenAt > 15) || (diagnostics.AckRevision >= 0 && now - diagnostics.LastStateAckAt > 15))
                        Diagnose("sync-peer-" + peer.m_uid, "No recent state ACK peer=" + peer.m_uid + "; check that both sides run " + VERSION + ".", true, 30);
                }
                // Peers that are no longer ready lose their diagnostics and every throttle key
                // ending in "-uid". Ids are suffixed with a dash, so peer 12 does not clear keys
                // for peer 312.
                foreach (long peer in new List<long>(_peers.Keys)) if (!current.Contains(peer)) { _peers.Remove(peer); foreach (string key in new List<string>(_rpcTimes.Keys)) if (key.EndsWith("-" + peer, StringComparison.Ordinal)) _rpcTimes.Remove(key); foreach (string key in new List<string>(_logTimes.Keys)) if (key.EndsWith("-" + peer, StringComparison.Ordinal)) _logTimes.Remove(key); }
                Diagnose("server-summary", "Zone rev=" + _revision + " peers=" + current.Count + " " + ZoneState.Describe());
            }
            else
            {
                // Client branch. Its session is keyed by the ready server peer's uid.
                ZNetPeer server = net.GetServerPeer();
                long sid = server != null && server.IsReady() ? server.m_uid : 0;
                // When the server peer appears, changes or stops being ready, client state is
                // reset but the RPC registration is kept. The next frame starts clean.
                if (_serverPeerId != sid) { ResetSession(false); _serverPeerId = sid; return; }
                if (sid == 0) { Diagnose("waiting-server", "Waiting for ready server peer."); return; }
                // Requests a snapshot at most every 3 s, and only when there is none, one was
                // flagged, or the last State is older than 12 s.
                if (now >= _nextSnapshotAt && (!_hasSnapshot || _snapshotNeeded || now - _lastStateAt > 12))
                {
                    _nextSnapshotAt = now + 3.0;
                    router.InvokeRoutedRPC(sid, RpcSnapshotRequest);
                    Diagnose("snapshot-request", "Snapshot requested from=" + sid + " received=" + _hasSnapshot);
                }
                if (_hasSnapshot && now - _lastStateAt > 15)
                    Diagnose("stale-state", "State heartbeat stale age=" + (now - _lastStateAt).ToString("F1") + "s; requesting resync.", true, 15);
            }
        }

        /// <summary>
        /// Copies clamped damage settings into the shared ZoneState so they travel with each State
        /// packet. The wait length is updated only while Waiting, so a reload changes the running
        /// countdown. The shrink length is taken when shrinking starts.
        /// </summary>
        void SyncServerSettings()
        {
            ZoneState.DamageAmount = SafeNumber(OutsideDamage.Value, 10, 0, 100000);
            ZoneState.DamageTick = SafeNumber(DamageInterval.Value, 2, 0.1f, 3600);
            if (ZoneState.Phase == ZonePhase.Waiting)
                ZoneState.WaitSecondsAtAssignment = SafeNumber(WaitBeforeShrink.Value, 300, 0, 86400);
        }
        /// <summary>
        /// PvP is forced only on the local player, only while a match runs on a received snapshot,
        /// and never for exempt players.
        /// </summary>
        internal bool ForcePvp(Player player) { return ReferenceEquals(player, Player.m_localPlayer) && ZoneState.Running && _hasSnapshot && !_localExempt; }
        /// <summary>
        /// Records the pre-match PvP flag once per capture. A later call for a new Player object
        /// only updates the reference and keeps the original flag.
        /// </summary>
        void CapturePvp(Player player)
        {
            if (_pvpCaptured && ReferenceEquals(_pvpPlayer, player)) return;
            if (!_pvpCaptured) { _previousPvp = player.IsPVPEnabled(); _pvpCaptured = true; _pvpNoticeShown = false; }
            _pvpPlayer = player;
        }
        /// <summary>
        /// Overrides a requested PvP value to true during the match for the owning local player and
        /// logs any attempt to turn it off.
        /// </summary>
        internal void GuardPvp(Player player, ref bool pvp)
        {
            if (!ForcePvp(player) || !player.IsOwner()) return;
            CapturePvp(player);
            if (!pvp) Diagnose("pvp-block", "Prevented disabling PvP during the match.");
            pvp = true;
        }
        /// <summary>
        /// Restores PvP once the match ends or the player becomes exempt. Otherwise it turns PvP on
        /// whenever it was found off.
        /// </summary>
        void UpdatePvp()
        {
            Player player = Player.m_localPlayer;
            if (_pvpCaptured && (!ZoneState.Running || _localExempt)) RestorePvp(false);
            if (player == null || !player.IsOwner() || !ForcePvp(player)) return;
            CapturePvp(player);
            if (!player.IsPVPEnabled()) { player.SetPVP(true); Diagnose("pvp-on", "PvP enabled for local player."); }
        }
        /// <summary>
        /// Restoring needs an owned, living local player. If there is none, the capture is kept for
        /// a later retry unless discardIfUnavailable drops it.
        /// </summary>
        void RestorePvp(bool discardIfUnavailable = false)
        {
            if (!_pvpCaptured) return;
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsOwner() || player.IsDead())
            {
                if (discardIfUnavailable) { _pvpCaptured = false; _pvpPlayer = null; }
                return;
            }
            // The flag brackets SetPVP so the notice patch lets the restored state's message
            // through. The finally clears it even if SetPVP throws.
            _restoringPvp = true;
            try
            {
                if (player.IsPVPEnabled() != _previousPvp) player.SetPVP(_previousPvp);
                _pvpCaptured = false;
                _pvpPlayer = null;
            }
            finally { _restoringPvp = false; }
        }

        /// <summary>
        /// Returns false to suppress a notice. During a forced match the "off" message is always
        /// hidden and the "on" message is shown once. All other messages, characters or states
        /// pass.
        /// </summary>
        internal bool AllowPvpNotice(Character character, string message)
        {
            if (_localExempt || _restoringPvp || !ReferenceEquals(character, Player.m_localPlayer) || !ZoneState.Running || !_hasSnapshot) return true;
            if (message == "$msg_pvpoff") return false;
            if (message != "$msg_pvpon") return true;
            if (_pvpNoticeShown) { Diagnose("pvp-notice", "Suppressed repeated PvP notification."); return false; }
            _pvpNoticeShown = true;
            return true;
        }

        /// <summary>
        /// True while any console, chat, build search, text dialog, map text entry, menu, inventory
        /// or virtual keyboard has input.
        /// </summary>
        internal static bool IsTextInputActive()
        {
            if (Console.instance != null && Console.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused) return true;
            return TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsActive() || InventoryGui.IsVisible() || ZInput.VirtualKeyboardOpen;
        }

        /// <summary>
        /// Packs action, position and radius in that order for RPC_Request. Non-finite values are
        /// refused locally before anything is sent.
        /// </summary>
        internal void SendRequest(string action, Vector3 pos = default(Vector3), float radius = 0)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            if (!Finite(pos) || !Finite(radius)) { Diagnose("bad-request", "Invalid control coordinates/radius.", true); return; }
            ZPackage pkg = new ZPackage(); pkg.Write(action); pkg.Write(pos); pkg.Write(radius);
            // A host handles its own request in-process. Writing left the position at the end, so
            // it is rewound before the handler reads.
            if (ZNet.instance.IsServer()) { pkg.SetPos(0); RPC_Request(ZNet.GetUID(), pkg); return; }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null || !peer.IsReady()) { Diagnose("request-no-server", "Control request skipped: server not ready.", true); return; }
            Diagnose("request-send", "Control TX action=" + action + " to=" + peer.m_uid, false, 0.25);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcRequest, pkg);
        }

        /// <summary>
        /// Server-only control handler. It checks admin rights, limits each sender to one request
        /// per 0.25 s, caps packets at 256 bytes, and bounds coordinates and radius to 100000.
        /// </summary>
        void RPC_Request(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!IsAuthorized(sender)) { Diagnose("unauthorized", "Rejected non-admin control RPC sender=" + sender, true); return; }
            if (!Allow(_rpcTimes, "control-" + sender, 0.25)) return;
            try
            {
                if (pkg == null || pkg.Size() > 256) throw new InvalidDataException("control size");
                string action = pkg.ReadString(); Vector3 pos = pkg.ReadVector3(); float radius = pkg.ReadSingle();
                if (!Finite(pos) || !Finite(radius) || Mathf.Abs(pos.x) > 100000 || Mathf.Abs(pos.z) > 100000 || radius > 100000)
                    throw new InvalidDataException("invalid coordinates/radius");
                Diagnose("control", "Control RX sender=" + sender + " action=" + action + " pos=" + pos + " radius=" + radius, false, 0.25);
                switch (action)
                {
                    // Toggle stops a match that is counting down or running, and otherwise starts
                    // one.
                    case "toggle": if (ZoneState.Running || ZoneState.Starting) StopMatch(); else StartMatch(); break;
                    case "start": StartMatch(); break;
                    case "stop": StopMatch(); break;
                    case "zone": SetCurrentZone(pos, radius); break;
                    case "next": SetNextZone(pos, radius); break;
                    case "cancelnext": CancelNextZone(); break;
                    case "cancelzone": CancelAssignedZone(); break;
                    // An unknown action returns without broadcasting.
                    default: Diagnose("unknown-control", "Unknown control action.", true); return;
                }
                // Every known action broadcasts and raises the revision, including actions refused
                // internally, such as a start with no current zone.
                BroadcastState();
            }
            catch (Exception exception) { Diagnose("control-error", "Control RPC failed: " + exception, true); }
        }

        /// <summary>
        /// Drops the pending next circle and returns to Idle. Refused while shrinking, because the
        /// shrink has already captured its target.
        /// </summary>
        void CancelNextZone()
        {
            if (ZoneState.Phase == ZonePhase.Shrinking) { Diagnose("cancel-shrinking", "Cannot cancel during shrinking.", true); return; }
            ZoneState.HasNext = false; ZoneState.Phase = ZonePhase.Idle;
        }

        /// <summary>
        /// Requires a current zone. The new match id and zeroed damage counters make acks or
        /// packets from an earlier match fail their match checks.
        /// </summary>
        void StartMatch()
        {
            if (ZoneState.Running || ZoneState.Starting) return;
            if (!ZoneState.HasCurrent) { Log.LogWarning("Cannot start: current safe zone is not set."); return; }

            _matchId++;
            _damageSequence = 0;
            foreach (PeerDiagnostics diagnostics in _peers.Values) { diagnostics.LastDamageSent = diagnostics.LastDamageAck = 0; diagnostics.FirstUnackedAt = -1; diagnostics.Character = ZDOID.None; }
            ZoneState.Starting = true;
            // The countdown is set in server time; a NaN countdown falls back to 10 s, and the
            // value is clamped to 0–86400 s.
            ZoneState.MatchStartAt = ServerTime() + SafeNumber(StartCountdown.Value, 10, 0, 86400);
            SyncServerSettings();
            Log.LogInfo("Battle Royale countdown started; match=" + _matchId);
        }

        /// <summary>
        /// Freezes the effective circle as the new current, so a mid-shrink stop keeps the partly
        /// shrunk circle. Raising the match id invalidates damage already in flight.
        /// </summary>
        void StopMatch()
        {
            ZoneState.CurrentCenter = GetEffectiveCurrentCenter();
            ZoneState.CurrentRadius = GetEffectiveCurrentRadius();
            // Preserve the effective circle as the starting point for the next match.
            ZoneState.Running = ZoneState.Starting = false;
            ZoneState.Phase = ZonePhase.Idle;
            _matchId++;
            RestorePvp(false);
            Log.LogInfo("Battle Royale stopped.");
        }

        /// <summary>
        /// Accepts an optional "Steam_" prefix in any case, then requires exactly 17 ASCII digits
        /// with a nonzero value. For example, a prefixed 17-digit value returns the bare digits,
        /// while 16 digits or any letter returns null.
        /// </summary>
        internal static string NormalizeSteamId(string value)
        {
            if (value == null) return null;
            value = value.Trim();
            if (value.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase)) value = value.Substring(6);
            if (value.Length != 17) return null; ulong parsed;
            foreach (char c in value) if (c < '0' || c > '9') return null;
            if (!ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed == 0) return null;
            return value;
        }

        /// <summary>
        /// Server-only. Any failure in identity lookup counts as not exempt. Invalid list entries
        /// produce a throttled warning and are skipped.
        /// </summary>
        bool IsExempt(long peerId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            string raw = ExemptSteamIds.Value ?? "";
            if (raw != _exemptConfig)
            {
                _exemptIds.Clear(); _exemptConfig = raw;
                foreach (string part in raw.Split(','))
                {
                    string id = NormalizeSteamId(part);
                    if (id != null) _exemptIds.Add(id);
                    else if (!string.IsNullOrWhiteSpace(part)) Diagnose("exempt-invalid", "Ignored invalid ExemptSteamIds entry; use comma-separated SteamID64 values.", true, 30);
                }
            }
            if (_exemptIds.Count == 0) return false;
            try
            {
                string identity;
                // The host's own identity is read through reflection from the platform user layer.
                // Remote peers use the host name of their socket. Both are normalized the same way
                // before lookup.
                if (peerId == ZNet.GetUID())
                {
                    object distribution = Type.GetType("Splatform.PlatformManager, Splatform", true).GetProperty("DistributionPlatform").GetValue(null, null);
                    object user = Type.GetType("Splatform.IDistributionPlatform, Splatform", true).GetProperty("LocalUser").GetValue(distribution, null);
                    object id = Type.GetType("Splatform.IUser, Splatform", true).GetProperty("PlatformUserID").GetValue(user, null);
                    identity = id == null ? null : id.ToString();
                }
                else identity = ZNet.instance.GetPeer(peerId)?.m_rpc?.GetSocket()?.GetHostName();
                string normalized = NormalizeSteamId(identity);
                return normalized != null && _exemptIds.Contains(normalized);
            }
            catch (Exception exception) { Diagnose("exempt-identity", "Could not verify exemption identity: " + exception.GetType().Name, true, 30); return false; }
        }

        /// <summary>
        /// Acts only on a change. Becoming exempt restores PvP and removes the cosmetic fire
        /// effect, which is looked up by the hash of its name.
        /// </summary>
        void SetLocalExemption(bool exempt)
        {
            if (_localExempt == exempt) return; _localExempt = exempt;
            Log.LogInfo("[BR111] Server-authorized local exemption=" + exempt);
            if (exempt)
            {
                RestorePvp(false);
                Player player = Player.m_localPlayer;
                if (player != null && player.GetSEMan() != null) player.GetSEMan().RemoveStatusEffect("BR_ZoneFireVisual".GetStableHashCode(), false);
            }
        }

        /// <summary>
        /// Calls from this process are always authorized. A remote sender must be a ready peer with
        /// a socket whose host name is in the game's admin list, checked through reflection. Any
        /// failure denies.
        /// </summary>
        bool IsAuthorized(long sender)
        {
            if (sender == ZNet.GetUID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady() || peer.m_rpc == null || peer.m_rpc.GetSocket() == null) return false;
            try
            {
                object list = AdminListField == null ? null : AdminListField.GetValue(ZNet.instance);
                if (list == null || AdminContains == null) return false;
                return (bool)AdminContains.Invoke(ZNet.instance, new object[] { list, peer.m_rpc.GetSocket().GetHostName() });
            }
            catch (Exception exception) { Diagnose("admin-api", "Admin check failed: " + exception, true); return false; }
        }

        /// <summary>
        /// Cancels in layers: a pending next circle first; with none pending, the current circle,
        /// which also ends any countdown or match. Refused while shrinking.
        /// </summary>
        void CancelAssignedZone()
        {
            if (ZoneState.Phase == ZonePhase.Shrinking) { Log.LogWarning("Cannot cancel a zone while shrinking is in progress."); return; }
            if (ZoneState.HasNext) { ZoneState.HasNext = false; ZoneState.Phase = ZonePhase.Idle; Log.LogInfo("Next zone cancelled."); return; }
            if (ZoneState.HasCurrent) { ZoneState.HasCurrent = false; ZoneState.HasNext = false; ZoneState.Phase = ZonePhase.Idle; ZoneState.Running = false; ZoneState.Starting = false; Log.LogInfo("Current/start zone cancelled."); }
        }

        /// <summary>
        /// A radius of zero or less uses InitialRadius, clamped to 1–100000. Height is flattened,
        /// and any pending next circle is cleared because it was validated against the old circle.
        /// </summary>
        void SetCurrentZone(Vector3 pos, float radius)
        {
            if (radius <= 0) radius = SafeNumber(InitialRadius.Value, 3000, 1, 100000);
            ZoneState.CurrentCenter = Flat(pos);
            ZoneState.CurrentRadius = Mathf.Max(1, radius);
            ZoneState.HasCurrent = true; ZoneState.HasNext = false; ZoneState.Phase = ZonePhase.Idle;
            Log.LogInfo(string.Format("Current zone: X={0:F0} Z={1:F0} R={2:F0}", pos.x, pos.z, radius));
        }

        /// <summary>
        /// Assigns or moves the next circle. With no explicit radius, a move keeps the old next
        /// radius, while a new assignment uses max(minimum, current × multiplier). Example: current
        /// 3000, multiplier 0.5 gives 1500. With current 40, max(25, 20) gives 25, and the minimum
        /// itself is capped at the current radius.
        /// </summary>
        void SetNextZone(Vector3 pos, float radius)
        {
            if (!ZoneState.HasCurrent) { Log.LogWarning("Set current zone first."); return; }
            if (ZoneState.Phase == ZonePhase.Shrinking)
            {
                Log.LogWarning("Cannot assign or move the next zone while shrinking is in progress.");
                return;
            }
            bool hadNext = ZoneState.HasNext;
            if (radius <= 0)
            {
                if (hadNext) radius = ZoneState.NextRadius;
                else
                {
                    float ratio = SafeNumber(NextRadiusMultiplier.Value, 0.5f, 0.01f, 1);
                    radius = Mathf.Max(SafeNumber(MinimumRadius.Value, 25, 1, ZoneState.CurrentRadius), ZoneState.CurrentRadius * ratio);
                }
            }
            else radius = Mathf.Max(1, radius);
            pos = Flat(pos);

            // Containment means the whole next circle fits: distance + radius must not exceed the
            // current radius. Example: current 1000 at the origin and next at x=600 with radius
            // 500 gives 1100 > 1000, so it is rejected.
            if (RequireNextInsideCurrent.Value)
            {
                float distance = DistanceXZ(ZoneState.CurrentCenter, pos);
                if (distance + radius > ZoneState.CurrentRadius)
                {
                    Log.LogWarning(string.Format("Next zone rejected: distance {0:F0} + radius {1:F0} > current radius {2:F0}.", distance, radius, ZoneState.CurrentRadius));
                    return;
                }
            }

            ZoneState.NextCenter = pos;
            ZoneState.NextRadius = radius;
            ZoneState.HasNext = true;
            // Assigning or moving always restarts the wait from now with the configured length.
            ZoneState.Phase = ZonePhase.Waiting;
            ZoneState.PhaseStartedAt = ServerTime();
            ZoneState.WaitSecondsAtAssignment = SafeNumber(WaitBeforeShrink.Value, 300, 0, 86400);
            Log.LogInfo(string.Format("Next zone {0}: X={1:F0} Z={2:F0} R={3:F0}; wait={4:F0}s",
                hadNext ? "moved" : "assigned", pos.x, pos.z, radius, ZoneState.WaitSecondsAtAssignment));
        }

        // ---- authoritative phase machine ----

        void FixedUpdate()
        {
            // Server-only phase machine, evaluated in server time: countdown end → Running,
            // Waiting → Shrinking after the wait, Shrinking → Idle with the next circle adopted.
            // Each transition broadcasts so clients follow at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !ZoneState.HasCurrent) return;
            try
            {
                double now = ServerTime();

                if (ZoneState.Starting && now >= ZoneState.MatchStartAt)
                {
                    ZoneState.Starting = false;
                    ZoneState.Running = true;
                    // A next circle assigned during the countdown starts its full wait only when
                    // the match starts.
                    if (ZoneState.HasNext)
                    {
                        ZoneState.Phase = ZonePhase.Waiting;
                        ZoneState.PhaseStartedAt = now;
                        ZoneState.WaitSecondsAtAssignment = SafeNumber(WaitBeforeShrink.Value, 300, 0, 86400);
                    }
                    // The first damage tick is allowed immediately after the start.
                    _nextServerDamageAt = now;
                    Log.LogInfo("Battle Royale started; match=" + _matchId);
                    BroadcastState();
                }

                if (!ZoneState.Running) return;

                // Waiting -> Shrinking once the configured pause has elapsed.
                if (ZoneState.Phase == ZonePhase.Waiting && ZoneState.HasNext &&
                    now - ZoneState.PhaseStartedAt >= ZoneState.WaitSecondsAtAssignment)
                {
                    // The start of the shrink is recorded as the from-circle, so the interpolation
                    // stays fixed even if current values change later.
                    ZoneState.Phase = ZonePhase.Shrinking;
                    ZoneState.PhaseStartedAt = now;
                    ZoneState.ShrinkFromCenter = ZoneState.CurrentCenter;
                    ZoneState.ShrinkFromRadius = ZoneState.CurrentRadius;
                    // ShrinkSeconds has a floor of 0.01 s, so the progress division in the
                    // effective-circle getters never divides by zero.
                    ZoneState.ShrinkSeconds = SafeNumber(ShrinkDuration.Value, 180, 0.01f, 86400);
                    BroadcastState();
                }
                // Shrinking -> Idle (new current) once the configured shrink duration has elapsed.
                else if (ZoneState.Phase == ZonePhase.Shrinking && ZoneState.HasNext &&
                         now - ZoneState.PhaseStartedAt >= ZoneState.ShrinkSeconds)
                {
                    // When the shrink completes, the next circle becomes current and the phase
                    // stays Idle until another next circle is assigned.
                    ZoneState.CurrentCenter = ZoneState.NextCenter;
                    ZoneState.CurrentRadius = ZoneState.NextRadius;
                    ZoneState.HasNext = false;
                    ZoneState.Phase = ZonePhase.Idle;
                    BroadcastState();
                }
            }
            catch (Exception exception) { Diagnose("phase-error", "Zone phase update failed: " + exception, true); }
        }

        /// <summary>
        /// Samples positions at most twice per second during an active match and logs
        /// inside/outside changes through ZonePresence.
        /// </summary>
        void UpdateZonePresence()
        {
            // Presence state is cleared whenever no match is active, so the next active
            // sample is logged again on re-entry.
            if (!_hasSnapshot || !ZoneState.Running || ZoneState.Starting || !ZoneState.HasCurrent) { _presence.Clear(); return; }
            double now = LocalClock();
            if (now < _nextPresenceCheck) return;
            _nextPresenceCheck = now + 0.5;
            HashSet<long> seen = new HashSet<long>();

            // The authoritative server also knows remote peers as ZDOs. Log them even if
            // that remote client has an out-of-sync mod/version.
            if (ZNet.instance.IsServer() && ZDOMan.instance != null)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // Uses the same exemption, ownership, position and health filters as
                    // ApplyServerDamage, so the log reflects who would be damaged.
                    if (!peer.IsReady() || IsExempt(peer.m_uid)) continue;
                    ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo == null || zdo.GetOwner() != peer.m_uid || !Finite(zdo.GetPosition())) continue;
                    float health; bool hasHealth = zdo.GetFloat(ZDOVars.s_health, out health);
                    if (SkipDamageForHealth(zdo.GetBool(ZDOVars.s_dead, false), hasHealth, health)) continue;
                    seen.Add(peer.m_uid); LogZonePresence(peer.m_uid, zdo.GetPosition(), now);
                }

            // Combined client+server listen game keeps the local player on the same
            // instance; the de-duplicated peer key prevents two transitions for one player.
            Player local = Player.m_localPlayer;
            if (!_localExempt && local != null && local.IsOwner() && !local.IsDead() && Finite(local.transform.position))
            {
                long id = ZNet.GetUID(); if (seen.Add(id)) LogZonePresence(id, local.transform.position, now);
            }
            // Entries for players not sampled this round are dropped, so a returning player is
            // logged afresh.
            foreach (long id in new List<long>(_presence.Keys)) if (!seen.Contains(id)) _presence.Remove(id);
        }

        /// <summary>
        /// Compares horizontal distance against the interpolated circle. Strictly greater than the
        /// radius counts as outside, so a player exactly on the edge is inside.
        /// </summary>
        void LogZonePresence(long id, Vector3 position, double now)
        {
            float distance = DistanceXZ(position, GetEffectiveCurrentCenter());
            float radius = GetEffectiveCurrentRadius();
            ZonePresence state; if (!_presence.TryGetValue(id, out state)) { state = new ZonePresence(); _presence[id] = state; }
            bool entered;
            if (!state.Observe(distance > radius, DiagnosticLogging.Value, now, out entered)) return;
            string message = entered ? "Player entered safe zone" : (state.Outside ? "Player outside safe zone" : "Player in safe zone");
            Log.LogInfo("[BR111 " + (ZNet.instance.IsServer() ? "server" : "client") + "] " + message + " peer="
                + id + " distance=" + distance.ToString("F1") + " radius=" + radius.ToString("F1"));
        }
        /// <summary>
        /// Runs each frame on the server but acts once per DamageTick. It computes one outcome per
        /// ready peer, sends damage to owners of characters outside the circle, then handles the
        /// host's own character in-process.
        /// </summary>
        void ApplyServerDamage()
        {
            if (!ZoneState.Running || ZoneState.Starting || !ZoneState.HasCurrent || ZDOMan.instance == null) return;
            double now = ServerTime();
            if (now < _nextServerDamageAt) return;
            // The next tick is scheduled before the amount check, so a zero damage setting still
            // advances the timer instead of re-checking every frame.
            _nextServerDamageAt = now + ZoneState.DamageTick;
            if (ZoneState.DamageAmount <= 0) return;

            // One sequence number per tick is shared by every peer's packet, and clients reject
            // any sequence not above their last applied one.
            long seq = ++_damageSequence;
            int inspected = 0, outside = 0, missing = 0;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                try
                {
                    if (IsExempt(peer.m_uid)) continue;
                    ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    // The character ZDO must exist, be owned by that peer and have a finite
                    // position. Otherwise the peer counts as missing and gets a throttled warning.
                    if (zdo == null || zdo.GetOwner() != peer.m_uid || !Finite(zdo.GetPosition()))
                    {
                        missing++;
                        Diagnose("missing-zdo-" + peer.m_uid, "Damage skipped peer=" + peer.m_uid + " char=" + peer.m_characterID + "; character ZDO/owner not ready.", true, 30);
                        continue;
                    }
                    inspected++;
                    float health; bool hasHealth = zdo.GetFloat(ZDOVars.s_health, out health);
                    if (SkipDamageForHealth(zdo.GetBool(ZDOVars.s_dead, false), hasHealth, health)) continue;
                    if (!hasHealth) Diagnose("health-default-" + peer.m_uid, "Character has no explicit health; using native alive/default-health semantics peer=" + peer.m_uid, false, 30);
                    float distance = DistanceXZ(zdo.GetPosition(), GetEffectiveCurrentCenter());
                    if (distance <= GetEffectiveCurrentRadius()) continue;
                    outside++;
                    PeerDiagnostics diagnostics; if (!_peers.TryGetValue(peer.m_uid, out diagnostics)) { diagnostics = new PeerDiagnostics(); _peers[peer.m_uid] = diagnostics; }
                    // Damage is sent as an RPC to the owning process of the exact character
                    // and applied there. It is deferred until the target has acknowledged a State packet.
                    if (diagnostics.AckRevision < 0) { SendState(peer.m_uid); Diagnose("damage-handshake-" + peer.m_uid, "Damage deferred peer=" + peer.m_uid + "; waiting for " + VERSION + " state ACK.", LocalClock() - diagnostics.FirstSeenAt > 15, 30); continue; }
                    // A peer that acknowledged an older revision gets a fresh State, but damage
                    // still goes out. A client that is behind answers state-mismatch and requests
                    // a snapshot.
                    if (diagnostics.AckRevision != _revision) SendState(peer.m_uid);
                    // Warns when the oldest unacknowledged damage is more than 10 s old.
                    if (diagnostics.FirstUnackedAt >= 0 && LocalClock() - diagnostics.FirstUnackedAt > 10) Diagnose("damage-no-ack-" + peer.m_uid, "Damage ACK missing peer=" + peer.m_uid + " lastSent=" + diagnostics.LastDamageSent + " lastAck=" + diagnostics.LastDamageAck, true, 30);
                    diagnostics.LastDamageSent = seq;
                    diagnostics.Character = peer.m_characterID;
                    if (diagnostics.FirstUnackedAt < 0) diagnostics.FirstUnackedAt = LocalClock();
                    // The field order here must match the reads in RPC_ZoneDamage: session, match,
                    // revision, sequence, character, send time, amount.
                    ZPackage pkg = new ZPackage(); pkg.Write(_session); pkg.Write(_matchId); pkg.Write(_revision); pkg.Write(seq);
                    pkg.Write(peer.m_characterID); pkg.Write(now); pkg.Write(ZoneState.DamageAmount);
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcZoneDamage, pkg);
                    Diagnose("damage-tx-" + peer.m_uid, "Damage TX peer=" + peer.m_uid + " char=" + peer.m_characterID + " seq=" + seq + " rev=" + _revision + " distance=" + distance.ToString("F1") + " radius=" + GetEffectiveCurrentRadius().ToString("F1") + " amount=" + ZoneState.DamageAmount);
                }
                catch (Exception exception) { Diagnose("damage-peer-" + peer.m_uid, "Peer damage failed: " + exception, true); }
            }

            // The host's own character is damaged directly, subject to the same exemption,
            // ownership, life and distance checks.
            Player local = Player.m_localPlayer;
            if (!_localExempt && local != null && local.IsOwner() && !local.IsDead() && DistanceXZ(local.transform.position, GetEffectiveCurrentCenter()) > GetEffectiveCurrentRadius())
            {
                float before, after;
                string localResult = ApplyAuthorizedZoneDamage(local, ZoneState.DamageAmount, out before, out after);
                Diagnose("damage-local", "Listen-server damage=" + localResult + " hp=" + before + "->" + after, localResult != "applied");
            }
            Diagnose("damage-summary", "Damage tick=" + seq + " inspected=" + inspected + " outside=" + outside + " missing=" + missing);
        }

        /// <summary>
        /// Client side of a damage tick. Checks run in a fixed order and the first failure becomes
        /// the result code. Every outcome is acknowledged to the server, and a state-mismatch also
        /// schedules an immediate snapshot request.
        /// </summary>
        void RPC_ZoneDamage(long sender, ZPackage pkg)
        {
            if (!IsServerSender(sender)) { Diagnose("forged-damage", "Rejected damage sender=" + sender, true); return; }
            try
            {
                if (pkg == null || pkg.Size() > 256) throw new InvalidDataException("damage size");
                string session = pkg.ReadString(); long match = pkg.ReadLong(), revision = pkg.ReadLong(), seq = pkg.ReadLong();
                ZDOID character = pkg.ReadZDOID(); double sent = pkg.ReadDouble(); float amount = pkg.ReadSingle();
                if (!Finite(sent) || !Finite(amount) || amount <= 0 || amount > 100000 || seq <= 0) throw new InvalidDataException("damage values");
                string result = null; float before = -1, after = -1;
                Player local = Player.m_localPlayer;
                // A revision newer than ours means this client is behind, so it is a mismatch. An
                // older revision below means the packet itself is stale.
                if (!_hasSnapshot || session != _session || match != _matchId || revision > _revision) result = "state-mismatch";
                else if (!ZoneState.Running || ZoneState.Starting || !ZoneState.HasCurrent) result = "match-inactive";
                else if (revision < _revision) result = "old-revision";
                else if (seq <= _lastDamageSequence) result = "duplicate";
                else if (local == null || local.GetZDOID() != character) result = "character-not-ready";
                else if (Math.Abs(ServerTime() - sent) > Math.Max(10, ZoneState.DamageTick * 3)) result = "expired";
                else
                {
                    // The sequence is recorded before health is touched, so a repeat of this
                    // packet is rejected even if applying fails.
                    _lastDamageSequence = seq;
                    result = ApplyAuthorizedZoneDamage(local, amount, out before, out after);
                    if (result == "applied") EnsureZoneFireVisual(local);
                }
                if (result == "state-mismatch") { _snapshotNeeded = true; _nextSnapshotAt = 0; }
                Diagnose("damage-rx-" + result, "Damage RX sender=" + sender + " seq=" + seq + " rev=" + revision + " result=" + result + " hp=" + before + "->" + after, result != "applied" && result != "duplicate");
                // The ack echoes session, match, sequence and character so the server can match it
                // to what it sent, plus the result and health before and after.
                ZPackage ack = new ZPackage(); ack.Write(session); ack.Write(match); ack.Write(seq); ack.Write(character); ack.Write(result); ack.Write(before); ack.Write(after);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDamageAck, ack);
            }
            catch (Exception exception) { Diagnose("damage-rpc-error", "Damage RPC failed: " + exception, true); }
        }

        /// <summary>
        /// Removes health directly, bypassing armor and resistances, and returns a result code. For
        /// a lethal amount it first stores a killing HitData as the last hit and invokes the game's
        /// private death check once health reaches zero. If either handle is missing, lethal damage
        /// is refused.
        /// </summary>
        static string ApplyAuthorizedZoneDamage(Player player, float damage, out float before, out float after)
        {
            before = after = -1;
            if (Instance != null && Instance._localExempt) return "exempt";
            if (player == null || !player.IsOwner()) return "not-owner";
            if (player.IsDead()) return "dead";
            before = player.GetHealth();
            if (!Finite(before) || before <= 0) return "invalid-health";
            if (damage >= before && (CheckDeath == null || LastHit == null)) return "death-api-unavailable";
            if (damage >= before) { HitData killingHit = new HitData(); killingHit.m_hitType = HitData.HitType.Undefined; killingHit.m_damage.m_damage = damage; killingHit.m_point = player.transform.position; LastHit.SetValue(player, killingHit); }
            player.SetHealth(Mathf.Max(0, before - damage));
            after = player.GetHealth();
            // If the game clamped or ignored SetHealth, the result reports no change instead of
            // success.
            if (after >= before) return "health-unchanged";
            if (after <= 0f)
                try { CheckDeath.Invoke(player, null); }
                catch (Exception exception) { if (Instance != null) Instance.Diagnose("death-error", "Health reached zero but death pipeline failed: " + exception, true); return "death-error"; }
            return "applied";
        }
        /// <summary>
        /// Server side of a damage ack. Acks with the wrong session or match, from an unknown peer,
        /// for another character, or with a sequence outside (lastAck, lastSent] are dropped
        /// silently. Each sender is limited to one ack per 0.05 s.
        /// </summary>
        void RPC_DamageAck(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsConnectedPeer(sender) || !Allow(_rpcTimes, "damage-ack-" + sender, 0.05)) return;
            try
            {
                if (pkg == null || pkg.Size() > 256) throw new InvalidDataException("ack size");
                string session = pkg.ReadString(); long match = pkg.ReadLong(), seq = pkg.ReadLong();
                ZDOID character = pkg.ReadZDOID(); string result = pkg.ReadString();
                float before = pkg.ReadSingle(), after = pkg.ReadSingle();
                PeerDiagnostics diagnostics;
                if (session != _session || match != _matchId || !_peers.TryGetValue(sender, out diagnostics) || seq <= diagnostics.LastDamageAck || seq > diagnostics.LastDamageSent || character != diagnostics.Character) return;
                if (!Finite(before) || !Finite(after) || result.Length > 64) throw new InvalidDataException("ack values");
                // A matching ack clears the outstanding-damage timer used for the 10 s missing-ack
                // warning.
                diagnostics.LastDamageAck = seq;
                diagnostics.FirstUnackedAt = -1;
                Diagnose("damage-ack-" + sender, "Damage ACK peer=" + sender + " seq=" + seq + " result=" + result + " hp=" + before + "->" + after, result != "applied" && result != "dead", result == "applied" ? DiagnosticSeconds : 10);
                // A client that reported state-mismatch gets a fresh State right away.
                if (result == "state-mismatch") SendState(sender);
            }
            catch (Exception exception) { Diagnose("ack-error", "Malformed damage ACK: " + exception, true); }
        }

        /// <summary>
        /// Cosmetic only, and independent of server damage. Every side refreshes the fire effect
        /// once per DamageTick while its local player is outside the circle.
        /// </summary>
        void ApplyLocalZoneVisual()
        {
            Player player = Player.m_localPlayer;
            if (_localExempt || !ZoneState.Running || ZoneState.Starting || !ZoneState.HasCurrent || player == null || player.IsDead()) return;
            if (LocalClock() < _nextVisualAt) return;
            _nextVisualAt = LocalClock() + ZoneState.DamageTick;
            if (DistanceXZ(player.transform.position, GetEffectiveCurrentCenter()) > GetEffectiveCurrentRadius()) EnsureZoneFireVisual(player);
        }

        /// <summary>
        /// The shared effect copies only Burning's start and stop effects. Its lifetime is tick +
        /// 0.35 s, with a floor of 0.5 s, so each refresh lands before it expires; a 2 s tick gives
        /// 2.35 s.
        /// </summary>
        static void EnsureZoneFireVisual(Player player)
        {
            if (player == null || player.GetSEMan() == null || ObjectDB.instance == null) return;
            try
            {
                // Reuse only the start/stop effects of the game's native Burning status
                // effect; the copy is cosmetic and carries no damage of its own.
                if (_zoneFireVisual == null)
                {
                    StatusEffect native = ObjectDB.instance.GetStatusEffect("Burning".GetStableHashCode());
                    if (native == null) { Instance.Diagnose("fire-missing", "Burning visual unavailable.", true); return; }
                    _zoneFireVisual = ScriptableObject.CreateInstance<StatusEffect>();
                    _zoneFireVisual.name = "BR_ZoneFireVisual";
                    _zoneFireVisual.m_name = "";
                    _zoneFireVisual.m_tooltip = "";
                    _zoneFireVisual.m_ttl = Mathf.Max(0.5f, ZoneState.DamageTick + 0.35f);
                    _zoneFireVisual.m_startEffects = native.m_startEffects;
                    _zoneFireVisual.m_stopEffects = native.m_stopEffects;
                }
                // The lifetime is reapplied on every call, so a changed DamageTick takes effect on
                // the next refresh.
                _zoneFireVisual.m_ttl = Mathf.Max(0.5f, ZoneState.DamageTick + 0.35f);
                player.GetSEMan().AddStatusEffect(_zoneFireVisual, true, 0, 0, -1);
            }
            catch (Exception exception) { Instance.Diagnose("fire-error", "Cosmetic zone fire failed: " + exception.Message, true); }
        }

        /// <summary>
        /// Answers a client's snapshot request with a full State. Only ready peers are served, at
        /// most once per 2 s each.
        /// </summary>
        void RPC_SnapshotRequest(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsConnectedPeer(sender) || !Allow(_rpcTimes, "snapshot-" + sender, 2.0)) return;
            Diagnose("snapshot-rx-" + sender, "Snapshot request RX peer=" + sender, false);
            SendState(sender);
        }

        /// <summary>
        /// Raises the revision first, then sends state to every ready peer. Off the server only the
        /// revision counter and log change.
        /// </summary>
        void BroadcastState()
        {
            _revision++;
            Diagnose("transition", "State transition match=" + _matchId + " rev=" + _revision + " " + ZoneState.Describe(), false, 0);
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady()) SendState(peer.m_uid);
        }

        /// <summary>
        /// Sends protocol, session, match, revision, a fresh serial, server time, the target's own
        /// exemption flag, then the zone fields. The per-send serial lets clients drop duplicates
        /// and reordered packets.
        /// </summary>
        void SendState(long target)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || _session == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol); pkg.Write(_session); pkg.Write(_matchId); pkg.Write(_revision);
            pkg.Write(++_snapshotSerial); pkg.Write(ServerTime()); pkg.Write(IsExempt(target)); ZoneState.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcState, pkg);
            Diagnose("state-tx-" + target, "State TX target=" + target + " rev=" + _revision + " serial=" + _snapshotSerial, false);
        }

        /// <summary>
        /// Client-only State handler. Header and ordering checks run before ZoneState.Read, and any
        /// accepted packet is acknowledged with its revision and this mod's version.
        /// </summary>
        void RPC_State(long sender, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            if (!IsServerSender(sender)) { Diagnose("forged-state", "Rejected state sender=" + sender, true); return; }
            try
            {
                if (pkg == null || pkg.Size() > 1024 || pkg.ReadInt() != Protocol) throw new InvalidDataException("state protocol/size");
                string session = pkg.ReadString(); long match = pkg.ReadLong(), revision = pkg.ReadLong(), snapshot = pkg.ReadLong();
                double serverTime = pkg.ReadDouble();
                // Sessions come from Guid.ToString("N"), which is always 32 characters, so other
                // lengths are rejected as malformed.
                if (session.Length != 32 || match < 0 || revision < 0 || snapshot <= 0 || !Finite(serverTime) || serverTime < 0) throw new InvalidDataException("state header");
                // Once synchronized, a client never switches sessions from a packet. Only
                // ResetSession clears _session.
                if (_hasSnapshot && session != _session) { Diagnose("state-session", "Unexpected server session; reconnect required.", true); return; }
                // Packets that are not strictly newer by serial, or that would lower the revision
                // or match, are dropped quietly.
                if (_hasSnapshot && (snapshot <= _lastSnapshotSerial || revision < _revision || match < _matchId)) return; // network duplicate/reorder
                bool exempt = pkg.ReadBool(); ZoneState.Read(pkg);
                bool changed = !_hasSnapshot || revision != _revision;
                // On the first snapshot or a new match, the duplicate guard resets, because the
                // server restarts sequence numbers per match.
                if (!_hasSnapshot || match != _matchId) _lastDamageSequence = 0;
                SetLocalExemption(exempt);
                _session = session; _matchId = match; _revision = revision; _lastSnapshotSerial = snapshot;
                // This local/server clock pair is what ServerTime extrapolates from until the next
                // State arrives.
                _lastStateAt = _clockAtReceipt = LocalClock(); _serverClockAtReceipt = serverTime; _hasSnapshot = true; _snapshotNeeded = false;
                Diagnose("state-rx", "State RX sender=" + sender + " rev=" + revision + " serial=" + snapshot + " " + ZoneState.Describe(), false, changed ? 0 : DiagnosticSeconds);
                ZPackage ack = new ZPackage(); ack.Write(session); ack.Write(revision); ack.Write(VERSION);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcStateAck, ack);
            }
            catch (Exception exception) { Diagnose("state-error", "State rejected without modifying current snapshot: " + exception, true); _snapshotNeeded = true; _nextSnapshotAt = 0; }
        }

        /// <summary>
        /// Records the highest revision a peer acknowledged, which lets damage flow to it. Acks
        /// from another session, another version, or for a revision above the server's own are
        /// ignored.
        /// </summary>
        void RPC_StateAck(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !IsConnectedPeer(sender) || !Allow(_rpcTimes, "state-ack-" + sender, 0.2)) return;
            try
            {
                if (pkg == null || pkg.Size() > 128) throw new InvalidDataException("state ack size");
                string session = pkg.ReadString(); long revision = pkg.ReadLong(); string version = pkg.ReadString();
                if (session != _session || revision < 0 || revision > _revision || version != VERSION) return;
                PeerDiagnostics diagnostics; if (!_peers.TryGetValue(sender, out diagnostics)) { diagnostics = new PeerDiagnostics(); _peers[sender] = diagnostics; }
                // Max keeps a late, reordered ack from lowering the recorded revision.
                diagnostics.AckRevision = Math.Max(diagnostics.AckRevision, revision); diagnostics.LastStateAckAt = LocalClock();
                Diagnose("state-ack-" + sender, "State ACK peer=" + sender + " rev=" + revision + " version=" + version);
            }
            catch (Exception exception) { Diagnose("state-ack-error", "State ACK failed: " + exception, true); }
        }

        /// <summary>
        /// On the server, or on a client without a snapshot, this is the local clock. Otherwise it
        /// is the last received server time plus local time elapsed since receipt. Example: State
        /// at local 100.0 carrying 5000.0 gives 5003.5 at local 103.5.
        /// </summary>
        internal static double ServerTime()
        {
            ValheimBattleRoyalePlugin instance = Instance;
            // Clients advance between broadcasts using the locally measured server-clock
            // offset. Servers, and clients without a snapshot, use the local clock.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && instance != null && instance._hasSnapshot)
                return instance._serverClockAtReceipt + LocalClock() - instance._clockAtReceipt;
            return LocalClock();
        }
        /// <summary>
        /// Horizontal distance only. Height never affects inside/outside, matching the flattened
        /// zone centers.
        /// </summary>
        internal static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }

        internal static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        /// <summary>
        /// While shrinking, the center moves linearly from the recorded start to the next center as
        /// elapsed/ShrinkSeconds runs from 0 to 1. Example: started at 100, 180 s shrink, now 190
        /// gives t=0.5, the midpoint.
        /// </summary>
        internal Vector3 GetEffectiveCurrentCenter()
        {
            if (ZoneState.Phase != ZonePhase.Shrinking || !ZoneState.HasNext) return ZoneState.CurrentCenter;
            float t = Mathf.Clamp01((float)((ServerTime() - ZoneState.PhaseStartedAt) / ZoneState.ShrinkSeconds));
            return Vector3.Lerp(ZoneState.ShrinkFromCenter, ZoneState.NextCenter, t);
        }

        /// <summary>
        /// Interpolated the same way as the center. From 1000 to 500 with t=0.5 gives 750. Outside
        /// a shrink it is the current radius.
        /// </summary>
        internal float GetEffectiveCurrentRadius()
        {
            if (ZoneState.Phase != ZonePhase.Shrinking || !ZoneState.HasNext) return ZoneState.CurrentRadius;
            float t = Mathf.Clamp01((float)((ServerTime() - ZoneState.PhaseStartedAt) / ZoneState.ShrinkSeconds));
            return Mathf.Lerp(ZoneState.ShrinkFromRadius, ZoneState.NextRadius, t);
        }

        // ---- localization ----

        static bool IsRussianLanguage()
        {
            // Treats the game language as Russian if it equals the English or native language
            // name, or starts with "ru", all case-insensitive.
            string language = GetSelectedGameLanguage();
            return !string.IsNullOrEmpty(language) && (language.Equals("Russian", StringComparison.OrdinalIgnoreCase) || language.Equals("Русский", StringComparison.OrdinalIgnoreCase) || language.StartsWith("ru", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Cached language name and the realtime at which it may next be re-read.
        /// </summary>
        static string _selectedLanguage; static float _nextLanguageProbeAt;
        static string GetSelectedGameLanguage()
        {
            // A non-empty cached value is reused for two seconds before the game is asked again.
            if (!string.IsNullOrEmpty(_selectedLanguage) && Time.realtimeSinceStartup < _nextLanguageProbeAt) return _selectedLanguage;
            _nextLanguageProbeAt = Time.realtimeSinceStartup + 2f;
            try
            {
                object value = LocalizationInstance == null ? null : LocalizationInstance.GetValue(null, null);
                if (value != null && SelectedLanguage != null)
                {
                    string language = SelectedLanguage.Invoke(value, null) as string;
                    if (!string.IsNullOrEmpty(language)) return _selectedLanguage = language;
                }
            }
            catch (Exception exception) { Instance?.Diagnose("language-error", "Language lookup failed: " + exception.Message, true); }
            // Fallbacks in order: the two PlayerPrefs key spellings, then Unity's system language.
            // The final value is never empty, so it is always cached.
            string raw = PlayerPrefs.GetString("language", "");
            if (string.IsNullOrEmpty(raw)) raw = PlayerPrefs.GetString("Language", "");
            return _selectedLanguage = string.IsNullOrEmpty(raw) ? Application.systemLanguage.ToString() : raw;
        }

        /// <summary>
        /// Picks the Russian text only when the detected language is Russian. Every other language
        /// gets English.
        /// </summary>
        static string Localize(string english, string russian)
        {
            return IsRussianLanguage() ? russian : english;
        }

        /// <summary>
        /// Returns the cached game font if found. Otherwise it scans loaded font assets at most
        /// every two seconds and returns TMP's default font meanwhile.
        /// </summary>
        static TMP_FontAsset GetValheimNorseBold()
        {
            if (_valheimNorseBold != null) return _valheimNorseBold;
            // Probe at most once every two seconds; until the game font is found the
            // default TMP font is used.
            if (Instance != null && LocalClock() < Instance._nextFontProbe) return TMP_Settings.defaultFontAsset;
            if (Instance != null) Instance._nextFontProbe = LocalClock() + 2;
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (font != null && font.name.Equals("Valheim-Norsebold", StringComparison.OrdinalIgnoreCase))
                {
                    _valheimNorseBold = font;
                    Instance.Diagnose("font-ready", "HUD font=" + font.name, false, 0);
                    return font;
                }
            Instance.Diagnose("font-pending", "Norsebold not yet loaded; default TMP font and retry are used.", true, 30);
            return TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Destroys the canvas root, whose children are the three texts, and clears all references
        /// so EnsureTmpHud rebuilds.
        /// </summary>
        void DestroyHud()
        {
            if (_hudRoot != null) Destroy(_hudRoot);
            _hudRoot = null; _hudTitle = _hudTimer = _hudDanger = null;
        }

        /// <summary>
        /// Rebuilds the whole HUD if the root, its canvas or any text is missing. The root survives
        /// scene loads. A screen-space canvas with constant pixel size makes SetScreenRect values
        /// plain screen pixels.
        /// </summary>
        void EnsureTmpHud()
        {
            if (_hudRoot != null && _hudRoot.GetComponent<Canvas>() != null && _hudTitle != null && _hudTimer != null && _hudDanger != null) return;
            DestroyHud();
            GameObject root = new GameObject("XBR_TMP_HUD");
            DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 200 draws this canvas above overlay canvases with lower orders.
            canvas.sortingOrder = 200;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            // The raycaster is disabled and the texts are not raycast targets, so the HUD never
            // captures mouse clicks.
            GraphicRaycaster raycaster = root.AddComponent<GraphicRaycaster>(); raycaster.enabled = false;
            _hudRoot = root;

            _hudTitle = CreateTmpText("Title", root.transform, 18f);
            _hudTimer = CreateTmpText("Timer", root.transform, 18f);
            _hudDanger = CreateTmpText("Danger", root.transform, 25f);
            _hudDanger.color = new Color(1.0f, 0.35f, 0.15f, 1f);
        }

        /// <summary>
        /// Creates one centered, bold, non-wrapping white label under the root, using the game font
        /// when it is available.
        /// </summary>
        static TextMeshProUGUI CreateTmpText(string name, Transform parent, float size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset gameFont = GetValheimNorseBold(); if (gameFont != null) text.font = gameFont;
            text.fontSize = size;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            return text;
        }

        /// <summary>
        /// Converts a top-left-origin rect into a bottom-left-anchored RectTransform. Example: on a
        /// 1080 px screen, a rect at y=100 with height 28 gets anchored y = 1080 - 128 = 952.
        /// </summary>
        static void SetScreenRect(RectTransform rt, Rect screenRect)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
            rt.sizeDelta = new Vector2(screenRect.width, screenRect.height);
        }

        /// <summary>
        /// Shows nothing without a local player or with ShowHud off. Otherwise it rebuilds or
        /// re-enables the HUD, chooses title and timer from the synced phase, positions them under
        /// the minimap, and shows the outside-zone banner.
        /// </summary>
        void UpdateTmpHud()
        {
            if (!ShowHud.Value || ZNet.instance == null || Player.m_localPlayer == null)
            {
                if (_hudRoot != null) _hudRoot.SetActive(false);
                if (ZNet.instance != null) Diagnose("hud-hidden", "HUD hidden: ShowHud=" + ShowHud.Value + " localPlayer=" + (Player.m_localPlayer != null));
                return;
            }
            if (LocalClock() < _nextHudAttempt) return;
            EnsureTmpHud(); _hudRoot.SetActive(true);
            Canvas hudCanvas = _hudRoot.GetComponent<Canvas>();
            if (!hudCanvas.enabled || !_hudTitle.enabled || !_hudTimer.enabled || !_hudDanger.enabled)
            {
                Diagnose("hud-components-disabled", "Restoring disabled BR HUD rendering components.", true, 30);
            }
            // All rendering components are forced back on every frame, in case they were disabled
            // from outside.
            hudCanvas.enabled = _hudTitle.enabled = _hudTimer.enabled = _hudDanger.enabled = true;
            TMP_FontAsset gameFont = GetValheimNorseBold();
            if (gameFont != null)
            {
                if (_hudTitle.font != gameFont) _hudTitle.font = gameFont;
                if (_hudTimer.font != gameFont) _hudTimer.font = gameFont;
                if (_hudDanger.font != gameFont) _hudDanger.font = gameFont;
            }

            // Match title and timer, placed below the small minimap.
            double now = ServerTime();
            // Both stay null when synchronized but idle, which hides the title and timer.
            string title = null, timer = null;
            if (!_hasSnapshot) { title = Localize("BATTLE ROYALE", "КОРОЛЕВСКАЯ БИТВА"); timer = Localize("SYNCHRONIZING...", "СИНХРОНИЗАЦИЯ..."); }
            else if (ZoneState.Starting)
            {
                title = Localize("BATTLE ROYALE", "КОРОЛЕВСКАЯ БИТВА");
                // Counts down to MatchStartAt in server time, never below zero.
                timer = Localize("MATCH STARTS IN ", "МАТЧ НАЧНЁТСЯ ЧЕРЕЗ ") + FormatSeconds((float)Math.Max(0.0, ZoneState.MatchStartAt - now));
            }
            else if (ZoneState.Running)
            {
                if (ZoneState.Phase == ZonePhase.Waiting && ZoneState.HasNext)
                {
                    title = Localize("ZONE SHRINKS IN", "СУЖЕНИЕ ЗОНЫ ЧЕРЕЗ");
                    timer = FormatSeconds(Mathf.Max(0, ZoneState.WaitSecondsAtAssignment - (float)(now - ZoneState.PhaseStartedAt)));
                }
                else if (ZoneState.Phase == ZonePhase.Shrinking && ZoneState.HasNext)
                {
                    title = Localize("ZONE IS SHRINKING", "ЗОНА СУЖАЕТСЯ");
                    timer = FormatSeconds(Mathf.Max(0, ZoneState.ShrinkSeconds - (float)(now - ZoneState.PhaseStartedAt)));
                }
                else
                {
                    title = Localize("BATTLE ROYALE", "КОРОЛЕВСКАЯ БИТВА");
                }
            }
            // The timer is shown only when a title is shown and the timer text is non-empty, as in
            // the Running-but-Idle case.
            bool show = !string.IsNullOrEmpty(title);
            _hudTitle.gameObject.SetActive(show);
            _hudTimer.gameObject.SetActive(show && !string.IsNullOrEmpty(timer));
            if (show)
            {
                Rect anchor;
                // Without a measurable small-minimap rect, a fixed area near the top-right corner
                // is used.
                if (!MinimapUpdatePatch.TryGetSmallMinimapScreenRect(Minimap.instance, out anchor))
                    anchor = new Rect(Screen.width - 320f, 245f, 300f, 70f);
                // Width is at least 300 px and at most the screen, right-aligned to the anchor.
                // Example: anchor ending at x=1900 with width 200 on a 1920 screen gives width 300
                // and left 1600.
                float hudWidth = Mathf.Min(Mathf.Max(300f, anchor.width), Screen.width);
                float left = Mathf.Clamp(anchor.xMax - hudWidth, 0f, Mathf.Max(0f, Screen.width - hudWidth));
                // Placed 8 px below the anchor and clamped to leave room for both lines: title 28
                // px, then timer 27 px lower at 34 px.
                float top = Mathf.Clamp(anchor.yMax + 8f, 0f, Mathf.Max(0f, Screen.height - 72f));
                SetScreenRect(_hudTitle.rectTransform, new Rect(left, top, hudWidth, 28f));
                SetScreenRect(_hudTimer.rectTransform, new Rect(left, top + 27f, hudWidth, 34f));
                _hudTitle.text = title; _hudTimer.text = timer ?? "";
            }
            string status = "snapshot=" + _hasSnapshot + " phase=" + ZoneState.Phase + " title=" + show + " timer=" + !string.IsNullOrEmpty(timer) +
                " font=" + (_hudTimer.font == null ? "missing" : _hudTimer.font.name);
            Diagnose("hud-status", "HUD " + status + " screen=" + Screen.width + "x" + Screen.height + " rev=" + _revision + " rootActive=" + _hudRoot.activeInHierarchy + " timerEnabled=" + _hudTimer.isActiveAndEnabled + " timerRect=" + _hudTimer.rectTransform.rect + " canvasEnabled=" + _hudRoot.GetComponent<Canvas>().enabled,
                false, status == _lastHudStatus ? DiagnosticSeconds : 0);
            _lastHudStatus = status;
            if (_hudTimer.font == null) Diagnose("hud-no-font", "HUD has no usable font; waiting for assets.", true, 30);

            // Red "outside zone" banner.
            bool dangerous = !_localExempt && ZoneState.Running && ZoneState.HasCurrent && !Player.m_localPlayer.IsDead() &&
                             DistanceXZ(Player.m_localPlayer.transform.position, GetEffectiveCurrentCenter()) > GetEffectiveCurrentRadius();
            // The banner appears only for a non-exempt, living local player strictly outside the
            // interpolated circle of a running match.
            _hudDanger.gameObject.SetActive(dangerous);
            if (dangerous)
            {
                // The banner is text-sized and client-local. Clamp it to the visible canvas.
                float size = SafeNumber(OutsideWarningFontSize.Value, 25, 12, 100);
                float topPercent = SafeNumber(OutsideWarningTopPercent.Value, 20, 0, 100);
                _hudDanger.fontSize = size;
                // Height is 1.8× the font size, centered at the configured percentage and clamped
                // on screen. Example: size 25 gives 45 px; 20% of 1080 centers it at 216, so the
                // top is 193.5.
                float height = Mathf.Min(Screen.height, size * 1.8f);
                float width = Mathf.Max(1, Screen.width - 20);
                float top = Mathf.Clamp(Screen.height * topPercent / 100f - height / 2f, 0, Mathf.Max(0, Screen.height - height));
                SetScreenRect(_hudDanger.rectTransform, new Rect((Screen.width - width) / 2f, top, width, height));
                _hudDanger.text = Localize("YOU ARE OUTSIDE THE SAFE ZONE!", "ВЫ ВНЕ БЕЗОПАСНОЙ ЗОНЫ!");
            }
        }

        /// <summary>
        /// Rounds up to whole seconds as mm:ss. For example, 61.2 becomes 62, shown as "01:02".
        /// Minutes are not capped at 99.
        /// </summary>
        static string FormatSeconds(float value)
        {
            int seconds = Mathf.CeilToInt(value);
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        void OnGUI()
        {
            // Zone circle drawing is delegated to the minimap patch whenever a minimap exists.
            if (Minimap.instance != null) MinimapUpdatePatch.DrawZoneCircles(Minimap.instance);
        }

        // ---- commands ----

        internal static bool HandleCommand(Terminal terminal, string line)
        {
            // Returns false for empty lines and anything not starting with "br", so other handlers
            // see them. Any "br" line returns true.
            if (Instance == null || string.IsNullOrWhiteSpace(line)) return false;
            // Splits on spaces and tabs. Command words are case-insensitive, and arguments are
            // parsed by ParseFloat.
            string[] args = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0 || !args[0].Equals("br", StringComparison.OrdinalIgnoreCase)) return false;
            try
            {
                if (args.Length == 1 || args[1].Equals("help", StringComparison.OrdinalIgnoreCase))
                {
                    terminal.AddString("br start | stop | toggle | status | zone <x> <z> [r] | next <x> <z> [r] | here [r] | nexthere [r] | cancelnext");
                    return true;
                }
                string action = args[1].ToLowerInvariant();
                // Status is answered locally from this process's synced state. State age is shown
                // only on a client that has a snapshot.
                if (action == "status")
                {
                    terminal.AddString(ZoneState.Describe() + " snapshot=" + Instance._hasSnapshot + " rev=" + Instance._revision + " stateAge=" + (ZNet.instance != null && ZNet.instance.IsServer() ? "N/A(server)" : (!Instance._hasSnapshot ? "N/A(no snapshot)" : (LocalClock() - Instance._lastStateAt).ToString("F1"))));
                    return true;
                }
                // These actions carry no position. The server applies them after its admin check.
                if (action == "start" || action == "stop" || action == "toggle" || action == "cancelnext")
                {
                    Instance.SendRequest(action);
                    return true;
                }
                if (action == "here" || action == "nexthere")
                {
                    if (Player.m_localPlayer == null) { terminal.AddString("No local player."); return true; }
                    // An omitted radius is sent as 0, which the server replaces with its default
                    // for the chosen action.
                    float radius = args.Length >= 3 ? ParseFloat(args[2]) : 0f;
                    Instance.SendRequest(action == "here" ? "zone" : "next", Player.m_localPlayer.transform.position, radius);
                    return true;
                }
                if (action == "zone" || action == "next")
                {
                    if (args.Length < 4) { terminal.AddString("Usage: br " + action + " <x> <z> [radius]"); return true; }
                    float x = ParseFloat(args[2]);
                    float z = ParseFloat(args[3]);
                    float radius = args.Length >= 5 ? ParseFloat(args[4]) : 0f;
                    // Height is sent as 0, and the server flattens centers anyway.
                    Instance.SendRequest(action, new Vector3(x, 0f, z), radius);
                    return true;
                }
                terminal.AddString("Unknown BR command. Type: br help");
            }
            catch (Exception exception) { terminal.AddString("BR error: " + exception.Message); }
            // Parsing errors are reported to the terminal, and the line still counts as handled.
            return true;
        }

        /// <summary>
        /// Accepts a comma as the decimal separator by turning it into a dot, parses with invariant
        /// culture, and throws on unparsable or non-finite input. HandleCommand prints the
        /// exception message.
        /// </summary>
        static float ParseFloat(string s)
        {
            float value;
            if (!float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !Finite(value)) throw new FormatException("Invalid number: " + s);
            return value;
        }
    }
}

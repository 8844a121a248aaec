using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElteRel.Game;
using ElteRel.Game.Rules;
using ElteRel.Progression;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode.Transports.UTP;
using Relay = Unity.Services.Relay.RelayService;
using RelayReason = Unity.Services.Relay.RelayExceptionReason;
using ServicesException = Unity.Services.Core.ServicesInitializationException;
using RelayModels = Unity.Services.Relay.Models;

namespace ElteRel.Net {
    /// <summary>Online play state, shared by the whole game (menus watch it too).</summary>
    public enum NetPhase { Idle, SigningIn, CreatingGame, JoiningGame, Connecting, WaitingForOpponent, Connected, InMatch, Ended, Failed }

    /// <summary>Who hosts the game and runs the match.</summary>
    public enum NetRole { None, Host, Guest }

    /// <summary>A two-player match between players on different computers.</summary>
    /// <remarks>
    /// One player hosts: their game runs the match and tells the other when each game starts. Once
    /// both are connected, either player can ask for another game, and the break alternates.
    ///
    /// The two games meet three ways: on the <b>ElteRel server</b> (a join code, e.g.
    /// <c>LQY7GM</c>), through Unity's hosted <b>Relay</b> when the game runs with
    /// <c>-server none</c> (the same kind of code), or straight over the home network (the host's
    /// address, like <c>192.168.1.20</c>). Whatever carries it, the Netcode messages are the same.
    ///
    /// In server mode Netcode connects to a loopback port that <see cref="ServerTunnel"/> forwards
    /// to the server.
    /// </remarks>
    [DefaultExecutionOrder(-200)] // before every scene's script so Instance is set in Awake
    public sealed class NetSession : MonoBehaviour {
        /// <summary>Bounds so an offline opponent ends the match with a message instead of hanging.</summary>
        public const float StepTimeoutSeconds = 20f;
        /// <summary>
        /// Netcode's connect attempts plus the hello/welcome exchange must finish within this.
        /// </summary>
        public const float ConnectTimeoutSeconds = 25f;
        /// <summary>
        /// How long a connected guest has to send an accepted hello before the host drops it.
        /// </summary>
        public const float HelloTimeoutSeconds = 10f;

        public const string ProfileArg = "-netProfile";

        /// <summary>Shown (and logged) when online play is tried without a linked project.</summary>
        public const string NotLinkedMessage =
            "Online play needs Unity Relay, and this build isn't linked to a Unity Cloud project. (Developers: link the project in Edit > Project Settings > Services and enable Relay in the Unity Dashboard -- see README.)";

        /// <summary>The UDP port a home-network game listens on unless another is given.</summary>
        public const ushort LanPort = 7788;
        public const string LanHostArg = "-lanHost";
        public const string LanJoinArg = "-lanJoin";
        /// <summary>The ElteRel server used unless <see cref="ServerArg"/> names another.</summary>
        public const string DefaultServer = "127.0.0.1";
        public const string ServerArg = "-server";
        public const string DevModeMessage =
            "Developer mode can't play online: online matches never accept developer privileges. Start the normal game (py mk.py run) to play online.";

        /// <summary>Everything live: phase, role, connection state and the current online match.</summary>
        public static NetSession Instance { get; private set; }

        public NetPhase Phase { get; private set; } = NetPhase.Idle;
        public NetRole Role { get; private set; } = NetRole.None;
        public string JoinCode { get; private set; } = "";
        public string Error { get; private set; } = "";
        public string Status { get; private set; } = "";
        public string MatchId { get; private set; } = "";
        public string LocalName { get; private set; } = "";
        public string RemoteName { get; private set; } = "";
        public string RemotePlayerId { get; private set; } = "";
        public int PlayerCount { get; private set; }
        public int GameNumber { get; private set; }
        /// <summary>
        /// The host is always player 0 and the guest player 1. These indices match
        /// MatchOptions.LocalPlayer and FirstBreaker.
        /// </summary>
        public int LocalPlayer { get { return Role == NetRole.Host ? 0 : 1; } }
        public int RemotePlayer { get { return 1 - LocalPlayer; } }
        public bool IsLan { get; private set; }
        public bool UsesRelay { get; private set; } = true;
        public bool UsesServer { get; private set; }
        /// <summary>True when the match came from Quick Match on the ElteRel server.</summary>
        public bool IsQuickMatch { get; private set; }
        public string MapId { get; private set; } = "";
        /// <summary>The map a host picked in the hosting form, carried onto the game it starts.</summary>
        public static string RequestedMapId { get; set; } = "";
        /// <summary>True when the match came from a friend invite.</summary>
        public bool IsFriendMatch { get; set; }
        /// <summary>True once the host's chosen map is known on this side.</summary>
        public bool MapLocked { get { return !string.IsNullOrEmpty(MapId) && (helloReceived || (Role == NetRole.Guest && IsConnected)); } }
        /// <summary>The match's difficulty: the host's; the guest adopts the host's.</summary>
        public FriendDifficulty Difficulty { get; private set; } = FriendDifficulty.Standard;
        /// <summary>Whole-match difficulty requested by the hosting form.</summary>
        public static FriendDifficulty RequestedDifficulty { get; set; } = FriendDifficulty.Standard;
        /// <summary>Quick Match always uses the standard difficulty.</summary>
        private FriendDifficulty TakeRequestedDifficulty(bool quick)
        {
            FriendDifficulty picked = quick ? FriendDifficulty.Standard : RequestedDifficulty;
            RequestedDifficulty = FriendDifficulty.Standard; // never carries into a later match
            return picked;
        }
        /// <summary>Host lobby difficulty change (allowed until the joiner locks it in at the welcome).</summary>
        public bool TrySetDifficulty(FriendDifficulty d)
        {
            if (Role != NetRole.Host || IsQuickMatch || MapLocked || string.IsNullOrEmpty(MapId) || !FriendDifficultyRules.IsChosen(d)) return false;
            Difficulty = d;
            Changed?.Invoke();
            return true;
        }
        private string TakeRequestedMap(bool quick)
        {
            // Quick Match always plays "basic", and so does any requested map that isn't
            // available.
            string id = quick || string.IsNullOrEmpty(RequestedMapId) ? "basic" : RequestedMapId;
            RequestedMapId = ""; // never carries into a later, unrelated match
            Story.CharacterMap m = Story.MapCatalog.Resolve(id);
            return Story.MapCatalog.Available(m) ? m.id : "basic";
        }
        /// <summary>Host lobby map change (allowed until the joiner locks it in at the welcome).</summary>
        public bool TrySetMap(string id)
        {
            // Changes are refused once the map is locked (host: after the hello) and in Quick
            // Match. An empty MapId means no game is being hosted.
            if (Role != NetRole.Host || IsQuickMatch || MapLocked || string.IsNullOrEmpty(MapId)) return false;
            // Get yields null for an unknown id; Resolve then gives the id in its stored form.
            Story.CharacterMap m = Story.MapCatalog.Get(id);
            if (m == null || !Story.MapCatalog.Available(m)) return false;
            MapId = Story.MapCatalog.Resolve(id).id;
            Changed?.Invoke();
            return true;
        }
        private void TakeHostMap(string id)
        {
            // A missing map id from the host falls back to "basic".
            MapId = Story.MapCatalog.Resolve(string.IsNullOrEmpty(id) ? "basic" : id).id;
        }
        public int MessagesReceived { get; private set; }
        public int MessagesSent { get; private set; }

        public bool Busy { get { return Phase == NetPhase.SigningIn || Phase == NetPhase.CreatingGame || Phase == NetPhase.JoiningGame || Phase == NetPhase.Connecting; } }
        public bool IsConnected { get { return Phase == NetPhase.Connected || Phase == NetPhase.InMatch; } }

        public event Action Changed;
        public event Action<string, byte[]> MatchMessage;
        public event Action<string> OpponentLeft;

        /// <summary>The lobby holding this game open, while one is (friend invitations).</summary>
        public InviteLobby Lobby { get; private set; }

        /// <summary>The opponent's equipment, received with their hello or game start.</summary>
        public NetProtocol.LoadoutIds RemoteLoadout { get; private set; }
        /// <summary>The local player's equipment as ids (cue, chalk, ability).</summary>
        public static NetProtocol.LoadoutIds LocalLoadoutIds()
        {
            Loadout loadout = Loadout.Local();
            return new NetProtocol.LoadoutIds
            {
                Cue = loadout.Cue?.id ?? "",
                Chalk = loadout.Chalk?.id ?? "",
                Ability = loadout.Ability?.id ?? "",
            };
        }

        NetworkManager network;
        UnityTransport transport;
        ServerTunnel tunnel;
        readonly List<(string, byte[])> pending = new List<(string, byte[])>();
        ulong guestClientId = ulong.MaxValue; // ulong.MaxValue = nobody
        bool helloReceived;
        float guestConnectedAt;
        float connectStartedAt;
        int seed;
        int firstBreaker;
        bool leaving;

        /// <summary>Re-deliver messages that arrived before a match scene subscribed.</summary>
        public void FlushPendingMessages()
        {
            // Copied and cleared before delivery so handlers can't alter the list mid-loop, and
            // each message goes out only once.
            var messages = pending.ToArray();
            pending.Clear();
            foreach ((string name, byte[] payload) in messages) MatchMessage?.Invoke(name, payload);
        }

        /// <summary>The session, creating it if no scene has yet.</summary>
        public static NetSession GetOrCreate()
        {
            // AddComponent runs Awake immediately, which sets Instance before this returns.
            if (Instance) return Instance;
            var go = new GameObject("NetSession");
            DontDestroyOnLoad(go);
            return go.AddComponent<NetSession>();
        }

        void Awake()
        {
            // A second session object, such as one placed in a reloaded scene, removes itself and
            // keeps the first.
            if (Instance && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            ShutdownNetwork();
            if (Instance == this) Instance = null;
        }

        void OnApplicationQuit() { Leave("quit"); }

        // --------------------------------------------------------------------- server mode

        static bool useDirect;              // the one-PC loopback test
        static ushort directPort = LanPort; // the port that loopback test uses

        /// <summary>Developer mode can't go online (online servers never accept developer</summary>
        /// <summary>privileges), so online surfaces show <paramref name="reason"/> instead of opening.</summary>
        public static bool OnlineAllowed(out string reason)
        {
            if (DevMode.IsActive) { reason = DevModeMessage; return false; }
            reason = "";
            return true;
        }
        /// <summary>The server player codes point at. Defaults to ElteRel's own server
        /// (<see cref="DefaultServer"/>), so arguments only ever name a different one:
        /// <c>-server &lt;address&gt;</c> (point elsewhere) or <c>-server none</c> (the Unity
        /// Relay route).</summary>
        public static string ServerAddress
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                // The value follows the flag, so the last argument is never read as a flag.
                // "-server none" yields "", which makes HasServer false and selects Relay.
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == ServerArg) return args[i + 1] == "none" ? "" : args[i + 1];
                return DefaultServer;
            }
        }
        /// <summary>True when an online game can go through ElteRel's own server.</summary>
        public static bool HasServer { get { return !string.IsNullOrEmpty(ServerAddress); } }

        // ------------------------------------------------------------------ hosting or joining

        /// <summary>Host a game. The returned code is what the second player types in.</summary>
        public Task<bool> HostAsync() { return HostAsync(useDirect ? Via.Direct : HasServer ? Via.Server : Via.Relay); }

        /// <summary>Host a game on the home network. The returned "code" is the address to type in.</summary>
        public Task<bool> HostLanAsync(ushort port = LanPort)
        {
            // A port of 0 means the default LanPort.
            return HostAsync(Via.Lan, port == 0 ? (ushort)LanPort : port);
        }

        /// <summary>Look for an opponent and start playing as soon as one is found (server route).</summary>
        public Task<bool> QuickMatchAsync()
        {
            if (!HasServer)
            {
                Error = Status = "Quick Match needs the ElteRel server, and this game has none set.";
                Changed?.Invoke();
                return Task.FromResult(false);
            }
            return HostAsync(Via.Server, quick: true);
        }

        async Task<bool> HostAsync(Via via, ushort lanPort = LanPort, bool quick = false)
        {
            if (!BeginAttempt(NetRole.Host, via)) return false;
            IsQuickMatch = quick;
            // Taken after BeginAttempt, which clears MapId and Difficulty. Both requests are
            // consumed even when the attempt later fails.
            MapId = TakeRequestedMap(quick);
            Difficulty = TakeRequestedDifficulty(quick);

            try
            {
                if (UsesServer)
                {
                    // No Unity account, no Relay project: the ElteRel server either makes a new game
                    // or finds someone already looking for a game and puts both players together.
                    // Netcode talks to a loopback port the tunnel carries to the server.
                    SetPhase(NetPhase.CreatingGame, quick ? "Looking for an opponent…"
                                                          : "Creating the game on the ElteRel server…");
                    if (!await OpenTunnel(NetPhase.CreatingGame)) return false;
                    ServerTunnel.Seat seat = await WithTimeout(
                        quick ? tunnel.QuickMatchAsync() : tunnel.HostAsync(),
                        "reaching the ElteRel server");
                    // The player left during the server call, so the phase no longer matches.
                    if (Phase != NetPhase.CreatingGame) return false;

                    JoinCode = seat.Code;
                    // Quick Match may seat this player as the second one. The session then
                    // continues as a guest on the room's code.
                    if (!seat.Host)
                    {
                        // Quick Match found someone already waiting: this becomes the joiner half of
                        // the session. Same as Join, except the code came from the server.
                        Role = NetRole.Guest;
                        tunnel.OpenGuestPort();
                        transport.SetConnectionData("127.0.0.1", (ushort)tunnel.LocalPort);
                        Debug.Log("[ElteRel][Net] Quick Match: joining room " + JoinCode
                                  + " on the ElteRel server");
                        return StartGuest("Found an opponent. Connecting…");
                    }
                    // The host's Netcode listens on a free loopback port, and the tunnel forwards
                    // the server's traffic into it.
                    ushort port = ServerTunnel.FreeLocalPort();
                    transport.SetConnectionData("127.0.0.1", port, "127.0.0.1");
                    tunnel.ForwardToHost(port);
                }
                else if (UsesRelay)
                {
                    if (!await SignIn()) return false;

                    SetPhase(NetPhase.CreatingGame, "Creating the game on Unity Relay…");
                    RelayModels.Allocation allocation = await WithTimeout(
                        Relay.Instance.CreateAllocationAsync(1),
                        "creating the game on Unity Relay");
                    string code = await WithTimeout(Relay.Instance.GetJoinCodeAsync(allocation.AllocationId),
                                                    "getting a join code");
                    if (Phase != NetPhase.CreatingGame) return false; // the host left while waiting

                    CreateNetwork();
                    // "dtls" selects the encrypted Relay connection.
                    transport.SetRelayServerData(RelayModels.AllocationUtils.ToRelayServerData(allocation, "dtls"));
                    JoinCode = code;
                }
                else if (IsLan)
                {
                    CreateNetwork();
                    transport.SetConnectionData("0.0.0.0", lanPort, "0.0.0.0");
                    string address = LocalLanAddress();
                    JoinCode = lanPort == LanPort ? address : address + ":" + lanPort;
                }
                else
                {
                    CreateNetwork();
                    transport.SetConnectionData("127.0.0.1", directPort, "127.0.0.1");
                    JoinCode = "LOCAL";
                }

                // The code works only while the host is waiting for their one opponent: a guest who
                // connects for any other reason is turned away before Netcode sends them a player.
                network.NetworkConfig.ConnectionApproval = true;
                network.ConnectionApprovalCallback = Approve;

                if (!network.StartHost())
                    return Fail(IsLan
                        ? "Couldn't start hosting on port " + lanPort + ". Is another ElteRel already hosting on this PC?"
                        : "Couldn't start hosting (the network transport didn't start).");

                RegisterHandlers();
                // The first 12 of the 32 hex digits of a new GUID.
                MatchId = Guid.NewGuid().ToString("N").Substring(0, 12);
                PlayerCount = 1;
                SetPhase(NetPhase.WaitingForOpponent,
                    IsQuickMatch
                        ? "Waiting for an opponent… The match starts when someone else picks Quick Match."
                        : UsesRelay || UsesServer
                            ? "Hosting. Give your opponent the join code " + JoinCode + "."
                            : IsLan ? "Hosting on your network. Your opponent joins with the address " + JoinCode + "."
                                    : "Hosting on a local test connection (not Relay).");
                Debug.Log("[ElteRel][Net] Hosting via " + (UsesServer
                    ? "the ElteRel server " + ServerAddress + (IsQuickMatch ? " (Quick Match)" : "")
                    : UsesRelay
                        ? "Unity Relay"
                        : IsLan ? "LAN UDP port " + lanPort + ""
                                : "direct UDP (test)")
                    + "; join code " + JoinCode + "; match " + MatchId);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false; // the player gave up; Leave() already reset everything
            }
            catch (Exception e)
            {
                return Fail(Describe(e, joining: false));
            }
        }

        /// <summary>Look up the ElteRel server and set up the network and the tunnel to it.
        /// Returns false when the player gave up while the lookup ran.</summary>
        private async Task<bool> OpenTunnel(NetPhase phase)
        {
            IPEndPoint endpoint = await WithTimeout(ServerTunnel.ResolveAsync(ServerAddress),
                                                    "looking up the ElteRel server");
            if (Phase != phase) return false; // the player gave up while the lookup ran
            CreateNetwork();
            tunnel = new ServerTunnel(endpoint);
            return true;
        }

        /// <summary>Start Netcode's client at the address already set on the transport;
        /// returns false (after reporting) when that fails.</summary>
        private bool StartGuest(string status)
        {
            // Approve reads these four bytes back with BitConverter.ToInt32 and turns away
            // anything but 7. The hello's Version field repeats the same check once connected.
            network.NetworkConfig.ConnectionData = BitConverter.GetBytes(7);
            if (!network.StartClient())
                return Fail("Couldn't start the network client.");
            RegisterHandlers();
            connectStartedAt = Time.unscaledTime;
            SetPhase(NetPhase.Connecting, status);
            return true;
        }

        // -------------------------------------------- friend invitations (InviteLobby)

        /// <summary>Host a game on the ElteRel server for a friend invitation.</summary>
        public async Task<bool> HostForServerInviteAsync()
        {
            // A server game already waiting for a friend is reused rather than hosted again.
            if (Role == NetRole.Host && Phase == NetPhase.WaitingForOpponent && UsesServer && !IsQuickMatch)
                return true; // the game is already waiting
            if (!await HostAsync(Via.Server)) return false;
            SetPhase(NetPhase.WaitingForOpponent, "Waiting for your friend to join…");
            return true;
        }

        /// <summary>Host an invitation-only game: a Relay game held open by a private lobby.</summary>
        public async Task<bool> HostForInviteAsync()
        {
            // A still-open lobby on a hosted game is reused, and so is a Relay game already
            // waiting. Anything else is hosted fresh.
            if (Lobby != null && !Lobby.Closed && Role == NetRole.Host) return true;
            if (Role != NetRole.Host || Phase != NetPhase.WaitingForOpponent || !UsesRelay)
            {
                if (!await HostAsync(useDirect ? Via.Direct : Via.Relay)) return false;
            }
            // A LAN or local-test game gets here but has no Relay code for a lobby, so it fails.
            if (!UsesRelay)
                return Fail("Friend invitations need Unity Relay and Lobby (not a LAN or local test game).");
            try
            {
                SetPhase(NetPhase.WaitingForOpponent, "Creating the invitation…");
                Lobby = await InviteLobby.CreateAsync(JoinCode, LocalName);
                SetPhase(NetPhase.WaitingForOpponent, "Waiting for your friend to join…");
                return true;
            }
            catch (Exception e)
            {
                return Fail(InviteLobby.Describe(e));
            }
        }

        /// <summary>
        /// Join from a Lobby invite: the lobby gives the host's join code. Returns like JoinAsync.
        /// </summary>
        public async Task<bool> JoinInviteAsync(string lobbyId, string token)
        {
            if (Busy || IsConnected) return false;
            if (!OnlineAllowed(out string invBlockReason)) { Error = invBlockReason; Status = invBlockReason; Phase = NetPhase.Failed; Changed?.Invoke(); return false; }
            // Any previous game is left first so the invitation starts from a clean session.
            Leave("joining an invitation");

            string signInProblem = await UgsServices.EnsureSignedInAsync();
            if (signInProblem != null) return Fail(signInProblem);

            InviteLobby claimed;
            string code;
            try
            {
                SetPhase(NetPhase.JoiningGame, "Joining your friend's game…");
                (claimed, code) = await InviteLobby.JoinAsync(lobbyId, token);
            }
            catch (Exception e)
            {
                return Fail(InviteLobby.Describe(e));
            }

            // JoiningGame counts as Busy, and BeginAttempt refuses while busy, so the phase is
            // reset before handing over to JoinAsync.
            Phase = NetPhase.Idle; // hand off to the normal join path
            bool joined = await JoinAsync(code, viaRelay: true);
            // JoinAsync's BeginAttempt calls CloseLobby and clears Lobby, so the claimed lobby can
            // only be stored after it returns.
            if (joined) Lobby = claimed;                      // after Leave()'s reset
            else claimed.Close(false, UgsServices.PlayerId);  // couldn't reach the host: free the friend for a retry
            return joined;
        }

        // ------------------------------------------------------------------- joining

        /// <summary>Join a game with the host's join code, or a LAN address.</summary>
        public Task<bool> JoinAsync(string code) { return JoinAsync(code, viaRelay: false); }

        async Task<bool> JoinAsync(string code, bool viaRelay)
        {
            if (!useDirect && LooksLikeAddress(code))
                return await JoinLanAsync(code); // an address goes over the home network, not Relay
            code = NormalizeCode(code);
            if (!useDirect && !IsPlausibleCode(code))
            {
                Error = "That isn't a join code (6 letters and digits, like 3KX9QF) or a LAN address (like 192.168.1.20).";
                Status = Error;
                Changed?.Invoke();
                return false;
            }
            // Asking for Relay (an invitation's code) forces Relay even when the server route is set.
            if (!BeginAttempt(NetRole.Guest, useDirect ? Via.Direct
                                           : viaRelay || !HasServer ? Via.Relay : Via.Server))
                return false;

            try
            {
                if (UsesServer)
                {
                    SetPhase(NetPhase.JoiningGame, "Looking up game " + code + " on the ElteRel server…");
                    if (!await OpenTunnel(NetPhase.JoiningGame)) return false;
                    await WithTimeout(tunnel.JoinAsync(code), "reaching the ElteRel server");
                    if (Phase != NetPhase.JoiningGame) return false;
                    tunnel.OpenGuestPort();
                    transport.SetConnectionData("127.0.0.1", (ushort)tunnel.LocalPort);
                    JoinCode = code;
                    Debug.Log("[ElteRel][Net] Joining room " + code + " on the ElteRel server " + ServerAddress);
                }
                else if (UsesRelay)
                {
                    if (!await SignIn()) return false;

                    SetPhase(NetPhase.JoiningGame, "Looking up game " + code + " on Unity Relay…");
                    RelayModels.JoinAllocation joinAllocation = await WithTimeout(
                        Relay.Instance.JoinAllocationAsync(code), "joining the game on Unity Relay");
                    if (Phase != NetPhase.JoiningGame) return false; // gave up while waiting

                    CreateNetwork();
                    transport.SetRelayServerData(RelayModels.AllocationUtils.ToRelayServerData(joinAllocation, "dtls"));
                    JoinCode = code;
                }
                else
                {
                    CreateNetwork();
                    transport.SetConnectionData("127.0.0.1", directPort);
                    JoinCode = "LOCAL";
                }

                return StartGuest("Connecting to the host…");
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception e)
            {
                return Fail(Describe(e, joining: true));
            }
        }

        /// <summary>
        /// Join a host's game over the local network by its address. The guest dials the host's
        /// port directly (ElteRel's LAN port), which is how two PCs on the same WiFi or router
        /// play each other with no internet, no Relay and no Unity account. The address is what
        /// the host's screen shows.
        /// </summary>
        public async Task<bool> JoinLanAsync(string address)
        {
            if (!TryParseLanAddress(address, out string host, out ushort port))
            {
                Error = "That isn't a LAN address. Type the IP the host's screen shows, like 192.168.1.20.";
                Status = Error;
                Changed?.Invoke();
                return false;
            }
            if (!BeginAttempt(NetRole.Guest, Via.Lan)) return false;

            try
            {
                string dialAddress = host;

                // A computer name is looked up first; the game dials its IPv4 address.
                if (!IPAddress.TryParse(host, out _))
                {
                    SetPhase(NetPhase.JoiningGame, "Looking up " + host + "…");
                    IPAddress[] resolved = await WithTimeout(Dns.GetHostAddressesAsync(host), "looking up " + host);
                    if (Phase != NetPhase.JoiningGame) return false; // gave up while waiting
                    IPAddress ipv4 = Array.Find(resolved, a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (ipv4 == null)
                        return Fail("Couldn't find " + host + " on the network. Type its IP address instead.");
                    dialAddress = ipv4.ToString();
                }

                CreateNetwork();
                transport.SetConnectionData(dialAddress, port);
                JoinCode = port == LanPort ? dialAddress : dialAddress + ":" + port;
                Debug.Log("[ElteRel][Net] Joining LAN game at " + dialAddress + ":" + port);
                return StartGuest("Connecting to " + JoinCode + " on your network…");
            }
            catch (Exception e)
            {
                return Fail(Describe(e, joining: true));
            }
        }

        // ------------------------------------------------------------------- everything after

        /// <summary>Leave the online game (returns to the menu). Safe to call any time.</summary>
        public void Leave(string reason = "left")
        {
            // Nothing was started, so there is nothing to tear down or report.
            if (Role == NetRole.None && network == null) return;
            // Set so the disconnects caused by the shutdown below aren't reported as the opponent
            // leaving.
            leaving = true;
            try
            {
                // The goodbye is sent only once connected. Before that there is no peer that would
                // act on it.
                if (network && network.IsListening && IsConnected) Send("ps.bye", NetProtocol.EncodeText(reason), reliable: true);
            }
            catch (Exception e) { Debug.LogWarning("[ElteRel][Net] Couldn't say goodbye: " + e.Message); }

            ShutdownNetwork();
            CloseLobby();
            Role = NetRole.None;
            Phase = NetPhase.Idle;
            JoinCode = "";
            RemotePlayerId = "";
            Status = "";
            PlayerCount = 0;
            guestClientId = ulong.MaxValue;
            leaving = false;
            Changed?.Invoke();
        }

        /// <summary>Host: start the next game right away. Joiner: ask the host to.</summary>
        public void RequestRematch()
        {
            if (!IsConnected) return;
            // The joiner sends its current game number along with the request.
            if (Role == NetRole.Host) StartNextGame();
            else Send("ps.rematch", NetProtocol.EncodeInt(GameNumber), reliable: true);
        }

        /// <summary>Send a Netcode named message to the other player.</summary>
        public bool Send(string message, byte[] payload, bool reliable = true)
        {
            if (!network || !network.IsListening || payload == null) return false;
            // The host sends only to its one approved guest; the guest always sends to the host's
            // server client.
            ulong target = Role == NetRole.Host ? guestClientId : NetworkManager.ServerClientId;
            if (Role == NetRole.Host && guestClientId == ulong.MaxValue) return false;

            // The payload is written as a length-prefixed array, and the 16 spare bytes leave room
            // for the prefix. Receive reads it back with ReadValueSafe(out byte[]).
            using (var writer = new FastBufferWriter(payload.Length + 16, Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(payload);
                // Reliable delivery fragments payloads larger than one packet and keeps order.
                // Unreliable sequenced delivery drops packets that arrive after newer ones.
                network.CustomMessagingManager.SendNamedMessage(message, target, writer,
                    reliable ? NetworkDelivery.ReliableFragmentedSequenced : NetworkDelivery.UnreliableSequenced);
                MessagesSent++;
                return true;
            }
        }

        // ---------------------------------------------------------------- network lifecycle

        /// <summary>Shared start checks; fills in fresh per-attempt state.</summary>
        bool BeginAttempt(NetRole role, Via via)
        {
            if (!OnlineAllowed(out string blockReason)) { Error = blockReason; Status = blockReason; Phase = NetPhase.Failed; Changed?.Invoke(); return false; }
            // A host still waiting for an opponent must Leave before starting another attempt.
            if (Busy || IsConnected || Phase == NetPhase.WaitingForOpponent) return false;
            ShutdownNetwork();
            CloseLobby();

            Role = role;
            IsLan = via == Via.Lan;
            UsesRelay = via == Via.Relay;
            UsesServer = via == Via.Server;
            IsQuickMatch = false;
            IsFriendMatch = false;
            MapId = "";
            // A fresh attempt starts on the standard difficulty until the host's choice is taken
            // or received.
            Difficulty = FriendDifficulty.Standard;
            Error = "";
            JoinCode = "";
            MatchId = "";
            RemoteName = "";
            PlayerCount = 0;
            GameNumber = 0;
            helloReceived = false;
            guestClientId = ulong.MaxValue;
            pending.Clear();
            // The name rides in the hello and welcome messages, so it is sanitized first.
            LocalName = PlayerDataValidator.SanitizeName(AccountClient.LoggedIn
                ? AccountClient.Username
                : PlayerDataService.Data.displayName);
            return true;
        }

        /// <summary>Sign in to Unity Gaming Services anonymously; returns false (after reporting) on failure.</summary>
        async Task<bool> SignIn()
        {
            if (!UgsServices.IsLinked) return Fail(NotLinkedMessage);

            SetPhase(NetPhase.SigningIn, "Connecting to Unity Gaming Services…");
            string problem = await UgsServices.EnsureSignedInAsync();
            if (problem != null) return Fail(problem);
            // False when the player left during sign-in, without reporting a failure.
            return Phase == NetPhase.SigningIn;
        }

        /// <summary>Close the friend-invitation lobby, if ours: free the friend, or delete the room.</summary>
        void CloseLobby()
        {
            if (Lobby == null) return;
            Lobby.Close(Role == NetRole.Host, UgsServices.PlayerId);
            Lobby = null;
        }

        /// <summary>A quiet NetworkManager + UnityTransport, ready to start.</summary>
        void CreateNetwork()
        {
            ShutdownNetwork();
            var go = new GameObject("NetworkManager");
            go.SetActive(false); // not ticking until the components are configured
            DontDestroyOnLoad(go);

            transport = go.AddComponent<UnityTransport>();
            // 1000 ms per attempt × 20 attempts gives the client about 20 s of tries. That stays
            // inside the 25 s ConnectTimeoutSeconds that Update enforces, so the clearer timeout
            // message is normally the one shown.
            transport.DisconnectTimeoutMS = 10000;
            transport.ConnectTimeoutMS = 1000;
            transport.MaxConnectAttempts = 20;

            network = go.AddComponent<NetworkManager>();
            network.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                EnableSceneManagement = false, // our matches are plain scene loads
                ConnectionApproval = true,
                TickRate = 30,
            };
            go.SetActive(true);

            network.OnClientConnectedCallback += OnClientConnected;
            network.OnClientDisconnectCallback += OnClientDisconnected;
            network.OnTransportFailure += OnTransportFailure;
        }

        /// <summary>Stop everything network-side without changing the high-level phase.</summary>
        void ShutdownNetwork()
        {
            tunnel?.Dispose();
            tunnel = null;

            if (!network) { transport = null; return; }
            // Handlers come off before Shutdown so the shutdown's own disconnect callbacks never
            // reach OnClientDisconnected or OnTransportFailure.
            network.OnClientConnectedCallback -= OnClientConnected;
            network.OnClientDisconnectCallback -= OnClientDisconnected;
            network.OnTransportFailure -= OnTransportFailure;
            try
            {
                // Shutdown(false) keeps the outgoing message queue, so a "ps.bye" queued just
                // before by Leave can still go out.
                if (network.IsListening) network.Shutdown(false);
            }
            catch (Exception e) { Debug.LogWarning("[ElteRel][Net] Shutdown: " + e.Message); }
            Destroy(network.gameObject);
            network = null;
            transport = null;
        }

        void RegisterHandlers()
        {
            foreach (string message in NetProtocol.AllMessages)
            {
                string name = message; // captured per registration
                network.CustomMessagingManager.RegisterNamedMessageHandler(name,
                    (sender, reader) => Receive(name, sender, reader));
            }
        }

        /// <summary>Host-only gate: a second client is turned away before Netcode creates their player.</summary>
        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            response.CreatePlayerObject = false;

            // The host's own local client also passes through approval and is always let in.
            if (request.ClientNetworkId == NetworkManager.ServerClientId)
            {
                response.Approved = true; // the host's own client
                return;
            }

            // A payload shorter than four bytes counts as version -1 and is refused.
            var hello = request.Payload != null && request.Payload.Length >= 4
                ? BitConverter.ToInt32(request.Payload, 0) : -1;
            if (hello != 7)
            {
                Debug.Log("[ElteRel][Net] Refused client " + request.ClientNetworkId + ": version " + hello);
                response.Approved = false;
                response.Reason = "The host runs a different version of ElteRel.";
                return;
            }
            // Only the first client is admitted, and only while waiting. Once it disconnects,
            // guestClientId is reset and the same code admits a new player.
            if (guestClientId != ulong.MaxValue || Phase != NetPhase.WaitingForOpponent)
            {
                Debug.Log("[ElteRel][Net] Refused client " + request.ClientNetworkId + ": game full / phase " + Phase);
                response.Approved = false;
                response.Reason = "This game already has two players.";
                return;
            }
            response.Approved = true;
            Debug.Log("[ElteRel][Net] Approved client " + request.ClientNetworkId);
        }

        void OnClientConnected(ulong clientId)
        {
            if (Role == NetRole.Host)
            {
                // The host's own client connecting is not the opponent.
                if (clientId == NetworkManager.ServerClientId) return;
                guestClientId = clientId;
                guestConnectedAt = Time.unscaledTime;
                PlayerCount = network.ConnectedClientsIds.Count;
                SetPhase(NetPhase.WaitingForOpponent, "A player is connecting…");
            }
            else if (clientId == network.LocalClientId)
            {
                SetPhase(NetPhase.Connecting, "Connected to the host. Joining the match…");
                // The joiner introduces itself only once its own client is connected.
                Send("ps.hello", NetProtocol.Encode(new NetProtocol.HelloMsg
                {
                    Version = 7, Name = LocalName,
                    DevMode = DevMode.IsActive,
                    PlayerId = UgsServices.PlayerId, Loadout = LocalLoadoutIds(),
                }), reliable: true);
            }
        }

        void OnClientDisconnected(ulong clientId)
        {
            // We requested this shutdown; not a real disconnect.
            if (leaving) return;

            if (Role == NetRole.Host)
            {
                // Host: only the guest's disconnect matters. Mid-match (or after its goodbye ended
                // it) it ends the match. Before that, the host keeps waiting and the code stays valid.
                if (clientId != guestClientId) return;
                guestClientId = ulong.MaxValue;
                helloReceived = false;
                PlayerCount = network ? network.ConnectedClientsIds.Count : 1;
                if (Phase == NetPhase.InMatch || Phase == NetPhase.Connected || Phase == NetPhase.Ended)
                    EndMatch((string.IsNullOrEmpty(RemoteName) ? "Your opponent" : RemoteName) + " disconnected.");
                else
                    SetPhase(NetPhase.WaitingForOpponent,
                        "The other player disconnected. " + (IsLan ? "The address" : "The join code") + " " + JoinCode + " still works.");
            }
            else
            {
                string reason = network ? network.DisconnectReason : "";
                // Guest: while still connecting, a disconnect is a failure carrying the host's
                // refusal reason when one was given (such as Approve's Reason). Once in the match,
                // it ends the match.
                if (Phase == NetPhase.Connecting || Phase == NetPhase.JoiningGame)
                    Fail(!string.IsNullOrEmpty(reason) ? reason
                         : IsLan ? "Couldn't connect to " + JoinCode + ". Check the address, that the host is waiting on the Online screen, and the host's firewall."
                         : "Couldn't connect to the host. The game may have ended, or the connection was blocked.");
                else if (Phase == NetPhase.InMatch || Phase == NetPhase.Connected)
                    EndMatch("Lost the connection to the host." + (string.IsNullOrEmpty(reason) ? "" : " " + reason));
            }
        }

        void OnTransportFailure()
        {
            if (Phase == NetPhase.InMatch || Phase == NetPhase.Connected) EndMatch("The network connection failed.");
            else Fail("The network connection failed.");
        }

        // ------------------------------------------------------------------- messages

        /// <summary>Server mode: notice when the server closes the game; also the connect and hello timeouts.</summary>
        void Update()
        {
            Lobby?.Tick(Role == NetRole.Host);

            // The tunnel reports the server closing the room. EndMatch ignores repeats once Ended,
            // and Fail disposes the tunnel, so this acts once.
            if (tunnel != null && tunnel.ClosedByServer && Role == NetRole.Guest)
            {
                if (IsConnected)
                    EndMatch((string.IsNullOrEmpty(RemoteName) ? "Your opponent" : RemoteName) + " left the match.");
                else if (Phase == NetPhase.Connecting)
                    Fail("The host closed that game.");
            }

            // A guest stays Connecting from StartGuest until the welcome sets Connected, so this
            // limit also covers the hello/welcome exchange. Fail leaves Connecting, so it fires
            // once.
            if (Phase == NetPhase.Connecting && Time.unscaledTime - connectStartedAt > ConnectTimeoutSeconds)
                Fail(IsLan
                    ? "Timed out connecting to " + JoinCode + ". Check the address, that both PCs are on the same network, and that the host's firewall lets ElteRel in."
                    : "Timed out connecting to the host. Check the code and your internet connection.");

            // Host: a guest that connected but sent no accepted hello within HelloTimeoutSeconds
            // is dropped. Resetting guestClientId reopens the slot for Approve.
            if (Role == NetRole.Host && guestClientId != ulong.MaxValue && !helloReceived &&
                Time.unscaledTime - guestConnectedAt > HelloTimeoutSeconds)
            {
                Debug.LogWarning("[ElteRel][Net] The connecting player never identified itself; disconnecting it.");
                network.DisconnectClient(guestClientId, "No handshake.");
                guestClientId = ulong.MaxValue;
            }
        }

        /// <summary>Handle one named message: session messages here, the rest to the match scene.</summary>
        void Receive(string name, ulong sender, FastBufferReader reader)
        {
            // Messages from any connection other than the one peer are dropped before they are
            // read or counted.
            if (Role == NetRole.Host && sender != guestClientId) return;
            if (Role == NetRole.Guest && sender != NetworkManager.ServerClientId) return;

            byte[] payload;
            try
            {
                reader.ReadValueSafe(out payload);
            }
            catch (Exception)
            {
                Debug.LogWarning("[ElteRel][Net] Unreadable " + name + " message dropped.");
                return;
            }
            MessagesReceived++;

            try
            {
                switch (name)
                {
                    case "ps.hello" when Role == NetRole.Host:
                        OnHello(NetProtocol.DecodeHello(payload));
                        break;
                    case "ps.welcome" when Role == NetRole.Guest:
                        OnWelcome(NetProtocol.DecodeWelcome(payload));
                        break;
                    case "ps.start" when Role == NetRole.Guest:
                        OnStart(NetProtocol.DecodeStart(payload));
                        break;
                    case "ps.rematch" when Role == NetRole.Host:
                        OnRematchRequest();
                        break;
                    case "ps.bye":
                        EndMatch((string.IsNullOrEmpty(RemoteName) ? "Your opponent" : RemoteName) + " left the match.");
                        break;
                    default:
                        // With no match scene subscribed, up to 64 messages wait for
                        // FlushPendingMessages. Later ones are dropped.
                        if (MatchMessage != null) MatchMessage(name, payload);
                        else if (pending.Count < 64) pending.Add((name, payload)); // until a match scene subscribes
                        break;
                }
            }
            catch (InvalidDataException e)
            {
                Debug.LogWarning("[ElteRel][Net] Malformed " + name + " message dropped: " + e.Message);
            }
        }

        /// <summary>Host: the joiner introduced itself. Check it, welcome it and start the first game.</summary>
        async void OnHello(NetProtocol.HelloMsg hello)
        {
            if (helloReceived) return;
            if (hello.Version != 7 || hello.DevMode)
            {
                TurnAway(hello.DevMode ? "Developer-mode builds can't join online games." : "Different ElteRel version.");
                return;
            }
            // Set before the lobby await below, so a second hello arriving during that check is
            // dropped by the first line of this method.
            helloReceived = true;

            if (Lobby != null)
            {
                // An invitation game takes only the invited player.
                ulong client = guestClientId;
                bool invited = await Lobby.IsMemberAsync(hello.PlayerId);
                if (client != guestClientId || Role != NetRole.Host) return; // things changed while we asked
                if (!invited)
                {
                    // Cleared again so the next player's hello is not ignored.
                    helloReceived = false;
                    TurnAway("not the invited player");
                    return;
                }
                Lobby.LockAsync();
            }

            // A hello without a player id stores "" rather than null.
            RemotePlayerId = hello.PlayerId ?? "";
            RemoteLoadout = hello.Loadout;
            RemoteName = PlayerDataValidator.SanitizeName(hello.Name);
            // Equal names get " (2)" so the two players stay distinguishable on screen.
            if (RemoteName == LocalName) RemoteName += " (2)";
            PlayerCount = network.ConnectedClientsIds.Count;
            Send("ps.welcome", NetProtocol.Encode(new NetProtocol.WelcomeMsg
            {
                MatchId = MatchId, HostName = LocalName, GuestName = RemoteName,
                Players = PlayerCount, MapId = MapId, Difficulty = Difficulty,
            }), reliable: true);
            SetPhase(NetPhase.Connected, RemoteName + " joined. Starting the match…");
            Debug.Log("[ElteRel][Net] " + RemoteName + " joined match " + MatchId + " (" + PlayerCount + " players)");

            seed = UnityEngine.Random.Range(1, int.MaxValue);
            firstBreaker = GameSession.FirstBreakerForNewMatch();
            GameNumber = 0;
            StartNextGame();
        }

        /// <summary>Host: drop the connecting player and keep waiting.</summary>
        void TurnAway(string why)
        {
            Debug.Log("[ElteRel][Net] Turned a player away: " + why);
            if (network && guestClientId != ulong.MaxValue) network.DisconnectClient(guestClientId, why);
            guestClientId = ulong.MaxValue;
            SetPhase(NetPhase.WaitingForOpponent, "A player was turned away: " + why);
        }

        /// <summary>Joiner: the host accepted us.</summary>
        void OnWelcome(NetProtocol.WelcomeMsg welcome)
        {
            MatchId = welcome.MatchId;
            RemoteName = welcome.HostName;
            LocalName = welcome.GuestName;
            PlayerCount = welcome.Players;
            TakeHostMap(welcome.MapId);
            Difficulty = welcome.Difficulty;
            SetPhase(NetPhase.Connected, "Connected to " + RemoteName + ". Starting the match…");
            Debug.Log("[ElteRel][Net] Joined match " + MatchId + " hosted by " + RemoteName + " (" + PlayerCount + " players)");
        }

        /// <summary>Joiner: the host started a game.</summary>
        void OnStart(NetProtocol.StartMsg start)
        {
            // A start for another match id is ignored.
            if (start.MatchId != MatchId) return;
            GameNumber = start.Game;
            RemoteLoadout = start.HostLoadout;
            TakeHostMap(start.MapId);
            Difficulty = start.Difficulty;
            Begin(OptionsFor(start, 1));
        }

        /// <summary>Host: the joiner asked for another game; honoured once the current one is over.</summary>
        void OnRematchRequest()
        {
            NetMatchSync sync = NetMatchSync.Current;
            // A rematch request counts only once the current game is over. Otherwise it is
            // ignored.
            if (sync && sync.game && sync.game.State == GameState.GameOver) StartNextGame();
        }

        /// <summary>Host: start the next game of the match and tell the joiner.</summary>
        void StartNextGame()
        {
            if (Role != NetRole.Host || !IsConnected) return;
            // Game 1 keeps the breaker picked in OnHello, and each later game flips it. Starting
            // from 0, games 1, 2, 3 break 0, 1, 0.
            if (GameNumber > 0) firstBreaker = 1 - firstBreaker; // the break alternates
            GameNumber++;
            // Each game gets its own seed from the match seed. With seed 1000, game 2 gets 1000 +
            // 2 × 7919 = 16838. The sum wraps on overflow in the default unchecked context. The
            // joiner receives the finished value in the start message, so only the host ever
            // computes it.
            var start = new NetProtocol.StartMsg
            {
                MatchId = MatchId, Game = GameNumber, Seed = seed + GameNumber * 7919,
                FirstBreaker = firstBreaker, HostName = LocalName, GuestName = RemoteName,
                HostLoadout = LocalLoadoutIds(), MapId = MapId, Difficulty = Difficulty,
            };
            Send("ps.start", NetProtocol.Encode(start), reliable: true);
            Begin(OptionsFor(start, 0));
        }

        static MatchOptions OptionsFor(NetProtocol.StartMsg m, int localPlayer)
        {
            // Online games are always eight-ball. The match difficulty travels as FriendLevel from
            // the start message.
            MatchOptions options = MatchOptions.Default(RulesetId.EightBall, ElteRel.Game.Difficulty.Normal);
            options.Seed = m.Seed;
            options.FirstBreaker = m.FirstBreaker;
            options.Player1Name = m.HostName;
            options.Player2Name = m.GuestName;
            options.LocalPlayer = localPlayer;
            options.FriendLevel = m.Difficulty;
            options.OnlineMatchId = m.MatchId;
            return options;
        }

        /// <summary>Play a game: in the open match scene if there is one, else by loading it.</summary>
        void Begin(MatchOptions options)
        {
            // InMatch is set before the match scene loads so that OnSceneLoaded sees it and
            // attaches a NetMatchSync to "Main".
            SetPhase(NetPhase.InMatch, "Game " + GameNumber + " vs " + RemoteName);
            NetMatchSync sync = NetMatchSync.Current;
            if (sync && sync.game) sync.BeginGame(options, GameNumber);
            else GameSession.StartOnlineMatch(options, GameNumber);
        }

        void EndMatch(string reason)
        {
            // Runs once: later reasons don't overwrite the first, and after Leave (Idle) nothing
            // is reported.
            if (Phase == NetPhase.Ended || Phase == NetPhase.Idle) return;
            Error = reason;
            Phase = NetPhase.Ended;
            Status = reason;
            Debug.Log("[ElteRel][Net] " + reason);
            OpponentLeft?.Invoke(reason);
            Changed?.Invoke();
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // A match scene loaded during an online match gets the sync object that carries its
            // messages.
            if (scene.name == "Main" && Phase == NetPhase.InMatch && Role != NetRole.None)
            {
                var go = new GameObject("NetMatchSync");
                SceneManager.MoveGameObjectToScene(go, scene);
                go.AddComponent<NetMatchSync>().session = this;
                return;
            }
            // Returning to the menu after a match, or while one was about to start, leaves the
            // online game.
            if (scene.name == "MainMenu"
                && (Phase == NetPhase.InMatch || Phase == NetPhase.Ended || Phase == NetPhase.Connected))
                Leave("left the match");
        }

        void SetPhase(NetPhase phase, string status)
        {
            Phase = phase;
            Status = status ?? "";
            Changed?.Invoke();
        }

        /// <summary>Report a failure, tear everything down and return false.</summary>
        bool Fail(string message)
        {
            Error = message;
            Debug.LogWarning("[ElteRel][Net] " + message);
            ShutdownNetwork();
            CloseLobby();
            // Role is cleared after the teardown, which still needs it to decide how to close the
            // lobby.
            Role = NetRole.None;
            SetPhase(NetPhase.Failed, message);
            return false;
        }

        // ------------------------------------------------------------------- helpers

        /// <summary>The code as typed, with spaces and dashes dropped and letters upper-cased.</summary>
        public static string NormalizeCode(string code)
        {
            // Drops everything but letters and digits and upper-cases the rest: "3kx-9qf" gives
            // "3KX9QF".
            return Regex.Replace(code ?? "", "[^A-Za-z0-9]", "").ToUpperInvariant();
        }

        public static bool IsPlausibleCode(string code)
        {
            // Six to twelve upper-case letters or digits, checked after NormalizeCode.
            return Regex.IsMatch(code ?? "", "^[A-Z0-9]{6,12}$");
        }

        /// <summary>True for text with a dot or colon: an address rather than a join code.</summary>
        public static bool LooksLikeAddress(string text)
        {
            return (text ?? "").Trim().IndexOfAny(new[] { '.', ':' }) >= 0;
        }

        /// <summary>Split "host" or "host:port"; an all-numeric host must be a full IPv4 address.</summary>
        public static bool TryParseLanAddress(string text, out string host, out ushort port)
        {
            host = "";
            port = LanPort;
            text = (text ?? "").Trim();
            // The last colon splits off the port. Port 0 and non-numeric ports are refused, and no
            // colon means LanPort.
            int colon = text.LastIndexOf(':');
            if (colon >= 0)
            {
                if (!ushort.TryParse(text.Substring(colon + 1).Trim(), out port) || port == 0) return false;
                text = text.Substring(0, colon).Trim();
            }
            // Starts with a letter or digit, at most 253 characters, made of letters, digits, dots
            // and hyphens.
            if (!Regex.IsMatch(text, @"^[A-Za-z0-9][A-Za-z0-9.\-]{0,252}$")) return false;
            // An all-numeric host needs exactly four dotted parts because IPAddress.TryParse also
            // accepts short forms, reading "192.168.1" as 192.168.0.1. So "192.168.1" and "10" are
            // refused rather than dialled somewhere unexpected.
            if (Regex.IsMatch(text, "^[0-9.]+$")
                && (text.Split('.').Length != 4 || !IPAddress.TryParse(text, out IPAddress ip)
                    || ip.AddressFamily != AddressFamily.InterNetwork))
                return false;
            host = text;
            return true;
        }

        /// <summary>This PC's address on the home network, as the joiner should type it.</summary>
        public static string LocalLanAddress()
        {
            try
            {
                // Connecting a UDP socket sends nothing; it only picks the interface that routes outward.
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // No packet is sent to this address; connecting only makes the OS choose the
                    // outward interface.
                    socket.Connect("8.8.8.8", 53);
                    if (socket.LocalEndPoint is IPEndPoint local && !IPAddress.IsLoopback(local.Address)
                        && !local.Address.Equals(IPAddress.Any))
                        return local.Address.ToString();
                }
            }
            catch (Exception)
            {
                // no route out: fall back to the interface list
            }
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                    {
                        IPAddress address = info.Address;
                        // 169.254.x.x addresses are self-assigned link-local ones, which the
                        // joiner usually can't reach.
                        if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address)
                            && !address.ToString().StartsWith("169.254."))
                            return address.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ElteRel][Net] Couldn't list the network interfaces: " + e.Message);
            }
            // The last resort only works for a joiner on the same PC.
            return "127.0.0.1";
        }

        static async Task WithTimeout(Task task, string what)
        {
            // On timeout the wrapped task is not cancelled; it keeps running and its outcome is
            // ignored. When it finished first, awaiting it again returns its result or rethrows
            // its own exception.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(StepTimeoutSeconds))) != task)
                throw new TimeoutException("Timed out " + what + ".");
            await task;
        }

        static async Task<T> WithTimeout<T>(Task<T> task, string what)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(StepTimeoutSeconds))) != task)
                throw new TimeoutException("Timed out " + what + ".");
            return await task;
        }

        /// <summary>A player-readable message for a failed host or join.</summary>
        public static string Describe(Exception e, bool joining)
        {
            switch (e)
            {
                case TimeoutException timeout:
                    return timeout.Message + " Check your internet or network connection and try again.";
                case SocketException socket:
                    return "Network error: " + socket.Message;
                case ServerTunnel.RefusedException refused:
                    return refused.Message;
                case Unity.Services.Relay.RelayServiceException relay:
                    switch (relay.Reason)
                    {
                        // Order matters here. These guarded cases come first, so EntityNotFound
                        // while joining reads as a bad code, while the same reason when hosting
                        // falls to the not-enabled message below.
                        case RelayReason.InvalidRequest when joining:
                        case RelayReason.EntityNotFound when joining:
                        case RelayReason.JoinCodeNotFound:
                            return "No game found for that join code. Check the code; it stops working when the host leaves.";
                        case RelayReason.AllocationNotFound:
                            return "That game no longer exists (the host left or it timed out).";
                        case RelayReason.EntityNotFound:
                        case RelayReason.InactiveProject:
                        case RelayReason.Unauthorized:
                        case RelayReason.Forbidden:
                            return "Unity Relay isn't enabled for this project (Unity Dashboard > Multiplayer > Relay). Relay said: " + relay.Message;
                        case RelayReason.NoSuitableRelay:
                        case RelayReason.RegionNotFound:
                            return "No Unity Relay server is available right now. Try again in a moment.";
                        case RelayReason.RateLimited:
                            return "Too many attempts. Wait a minute and try again.";
                        default:
                            return "Unity Relay error (" + relay.Reason + "): " + relay.Message;
                    }
                case Unity.Services.Authentication.AuthenticationException auth:
                    return "Signing in to Unity Gaming Services failed: " + auth.Message;
                case ServicesException init:
                    return "Unity Gaming Services couldn't start: " + init.Message;
                case Unity.Services.Core.RequestFailedException request:
                    return "Unity Gaming Services error (" + request.ErrorCode + "): " + request.Message;
                default:
                    return "Online play failed: " + e.Message;
            }
        }

        /// <summary>
        /// SubsystemRegistration runs at each play start, before any scene loads, so statics reset
        /// even when the editor keeps the domain between runs.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = null; useDirect = false; directPort = LanPort; }

        /// <summary>How the two games reach each other.</summary>
        enum Via { Relay, Server, Lan, Direct }
    }
}

/*
 * Speaks a framed request-and-confirm protocol to the gateway over one TLS socket and turns its
 * nodes and scenes into separate devices. Link builds the socket, Login and Establish authenticate
 * and discover, and Refresh announces or updates the devices; node and scene devices call back in
 * through SetPosition, Stop, SetTilt and Activate. Every received byte passes through the slip
 * decoder into OnFrame on the socket thread. OnFrame hands confirmations to the single waiting
 * Request, fills the discovery lists, and queues everything else for Push on the queue thread. A
 * link generation counter and the tcp reference, both held under _linkLock, let stale logins,
 * retries and disconnects from an older socket recognise themselves and do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Velux KLF 200 gateway.  Links to the gateway over TLS, discovers every node and scene on
    /// the network and exposes each as its own Simpl device.
    /// </summary>
    public class SOLNOTECVelux : SOLNOTECBaseActions
    {
        /// <summary>KLF 200 fixed TCP port.</summary>
        public const int cPort = 51200;
        /// <summary>Per-command response timeout, seconds.</summary>
        public const int cRequestSeconds = 10;
        /// <summary>Allowance for the unterminated node / scene listing dumps, seconds.</summary>
        public const int cListSeconds = 30;
        /// <summary>Keep-alive period, seconds.</summary>
        public const int cPingSeconds = 300;
        public const int cPriority = 3;
        /// <summary>Relink delay after a failure, seconds.</summary>
        public const int cReconnectSeconds = 15;

        /// <summary>
        /// Each request type is even and its confirmation is the next odd value; Request is given
        /// both so OnFrame can match the reply, while notification types are routed by OnFrame and
        /// Push.
        /// </summary>
        private const ushort cErrorNtf                   = 0x0000;
        private const ushort cGetVersionReq              = 0x0008;
        private const ushort cGetVersionCfm              = 0x0009;
        private const ushort cGetProtocolVersionReq      = 0x000A;
        private const ushort cGetProtocolVersionCfm      = 0x000B;
        private const ushort cGetStateReq                = 0x000C;
        private const ushort cGetStateCfm                = 0x000D;
        private const ushort cGetAllNodesReq             = 0x0202;
        private const ushort cGetAllNodesCfm             = 0x0203;
        private const ushort cGetAllNodesNtf             = 0x0204;
        private const ushort cGetAllNodesFinishedNtf     = 0x0205;
        private const ushort cNodeInformationChangedNtf  = 0x020C;
        private const ushort cNodePositionChangedNtf     = 0x0211;
        private const ushort cStatusMonitorEnableReq     = 0x0240;
        private const ushort cStatusMonitorEnableCfm     = 0x0241;
        private const ushort cStatusMonitorDisableReq    = 0x0242;
        private const ushort cStatusMonitorDisableCfm    = 0x0243;
        private const ushort cCommandSendReq             = 0x0300;
        private const ushort cCommandSendCfm             = 0x0301;
        private const ushort cCommandRunStatusNtf        = 0x0302;
        private const ushort cGetSceneListReq            = 0x040C;
        private const ushort cGetSceneListCfm            = 0x040D;
        private const ushort cGetSceneListNtf            = 0x040E;
        private const ushort cActivateSceneReq           = 0x0412;
        private const ushort cActivateSceneCfm           = 0x0413;
        private const ushort cSceneInformationChangedNtf = 0x0419;
        private const ushort cSetUtcReq                  = 0x2000;
        private const ushort cSetUtcCfm                  = 0x2001;
        private const ushort cPasswordEnterReq           = 0x3000;
        private const ushort cPasswordEnterCfm           = 0x3001;

        /// <summary>
        /// These are special values for a 16-bit parameter: Stop sends cPositionCurrent as the main
        /// value, SetTilt sends cPositionTarget as the main value next to the tilt parameter, and
        /// cPositionUnknown is what Push and PositionChanged pass on when no position or tilt value
        /// is available.
        /// </summary>
        private const ushort cPositionTarget             = 0xD100;
        private const ushort cPositionCurrent            = 0xD200;
        private const ushort cPositionUnknown            = 0xF7FF;

        private PCQueue<byte[]>                            _queue;          // unsolicited frames, off the socket thread
        private SOLNOTECTcp                                    _tcp;            // TLS socket, autoReconnect, owned by one link
        private SOLNOTECTimer                                  _keepAlive;      // cPingSeconds periodic keep-alive
        private SOLNOTECTimer                                  _retry;          // cReconnectSeconds post-failure relink
        /// <summary>
        /// _waitType, _confirm and _error form one transaction slot, written by Request and OnFrame
        /// only while holding _waitLock; when _waitType is back to 0, a confirmation that arrives
        /// after a timeout is queued instead of being taken as an answer.
        /// </summary>
        private ushort                                     _waitType;       // confirmation type the waiter expects; 0 = nobody waiting
        private byte[]                                     _confirm;        // confirmation data for that transaction
        private int                                        _error;          // GW_ERROR_NTF error code while waiting; -1 = none
        private int                                        _transactionId;  // transaction id counter
        private string                                     _host;           // gateway address, for device attribution
        private int                                        _port;           // gateway TCP port
        private string                                     _password;       // gateway password
        /// <summary>
        /// _ready is set only in Establish under _linkLock and cleared by UnLink and Offline;
        /// Command and Activate refuse to send while it is false.
        /// </summary>
        private volatile bool                              _ready;          // authenticated and discovery built - commands legal
        private volatile bool                              _loginRejected;  // login rejected - stop retrying
        private bool                                       _announced;      // discovery has run before - difference only thereafter
        /// <summary>
        /// UnLink and Offline increment _generation; Establish snapshots it before discovery and
        /// discards its results if it changed meanwhile.
        /// </summary>
        private int                                        _generation;     // link generation - stale completions check this
        private volatile bool                              _disposed;       // torn down - no relink may start

        /// <summary>
        /// Where locks nest, _requestLock is held outside _waitLock, and _establishLock is held
        /// outside both _linkLock and, through Request, _requestLock.
        /// </summary>
        private readonly object                            _requestLock = new object();    // one commanding transaction at a time
        private readonly object                            _waitLock = new object();       // transaction fields
        private readonly object                            _establishLock = new object();  // login + discovery, full state rebuild
        private readonly object                            _linkLock = new object();       // link generation

        /// <summary>
        /// Both maps are keyed by the gateway's node or scene ID and locked on themselves; Refresh
        /// never removes entries, so a device that vanishes from a listing keeps its object and
        /// only goes offline.
        /// </summary>
        private readonly Dictionary<int, VeluxNode>         _nodeMap = new Dictionary<int, VeluxNode>();
        private readonly Dictionary<int, VeluxScene>       _sceneMap = new Dictionary<int, VeluxScene>();
        /// <summary>
        /// OnFrame fills these lists on the socket thread; GetAllNodesInformation and GetSceneList
        /// clear them before their request and copy them out after _listed is set or the wait ends.
        /// </summary>
        private readonly List<byte[]>                      _nodeList = new List<byte[]>();   // node info entries for listing
        private readonly List<KeyValuePair<int, string>>  _sceneList = new List<KeyValuePair<int, string>>();

        private readonly ManualResetEvent                  _confirmed = new ManualResetEvent(false);  // confirmation arrived
        /// <summary>
        /// _listed is shared by both listings and by Offline; the two listings run one after the
        /// other inside Establish, and each resets it before sending its request.
        /// </summary>
        private readonly ManualResetEvent                  _listed = new ManualResetEvent(false);     // unterminated listing complete
        private readonly SOLNOTECSlip                         _slip = new SOLNOTECSlip();                    // repackages the TCP byte stream into whole frames

        private bool                                       _discoverScenes = true;    // discover scenes during the next login
        private string                                     _protocolVersion = string.Empty;  // KLF 200 software protocol version
        private int                                        _gatewayState = -1;        // gateway state, -1 = not yet reported

        /// <summary>Constructor.</summary>
        public SOLNOTECVelux()
        {
            // This one slip instance decodes frames for the live link, which is why Link and
            // Offline reset it before a socket feeds it again.
            _slip.onFrame = OnFrame;
            Model = "SDK: Velux";
        }

        /// <summary>Snapshot of the discovered nodes, ordered by node ID.</summary>
        public List<VeluxNode> Nodes { get { lock (_nodeMap) return _nodeMap.Values.OrderBy(n => n.NodeID).ToList(); } }
        /// <summary>Snapshot of the discovered scenes, ordered by scene ID.</summary>
        public List<VeluxScene> Scenes { get { lock (_sceneMap) return _sceneMap.Values.OrderBy(s => s.SceneID).ToList(); } }

        /// <summary>KLF 200 software protocol version.  "" until authenticated.</summary>
        public string ProtocolVersion { get { return _protocolVersion; } private set { _protocolVersion = value; } }
        /// <summary>Gateway state machine, GW_GET_STATE_CFM.  -1 until reported.</summary>
        public int GatewayState { get { return _gatewayState; } private set { _gatewayState = value; } }

        /// <summary>True once the gateway has been authenticated and discovery has run.</summary>
        public bool isReady { get { return _ready; } }

        /// <summary>Returns string.</summary>
        public override string ToString()
        {
            return string.Format("{0}:{1} fw {2} - {3} nodes, {4} scenes - {5}", _host, _port, FirmwareVersion, Nodes.Count, Scenes.Count,
                isOnline ? "online" : "offline");
        }

        /// <summary>Not relinkable - Simpl creates a new instance for the next link.</summary>
        public override void Dispose()
        {
            onConsole?.Invoke("CPLLCVELUX::Dispose() cleanup");
            // _disposed is set before UnLink so that a Link or a Login retry racing with teardown
            // sees it under _linkLock and stops rather than installing a new socket.
            _disposed = true;
            UnLink();
            _confirmed.Dispose();
            _listed.Dispose();
            base.Dispose();
        }

        /// <summary>Drop the link - socket, timers and all queued frames - ready for Link.</summary>
        public void UnLink()
        {
            onConsole?.Invoke(string.Format("CPLLCVELUX::UnLink({0}) isLinked={1}", "FuncName", isLinked));

            try
            {
                // The disable request uses a three-second limit and goes to whatever _tcp is
                // current; it is only sent while authenticated.
                if (_ready)
                    Request(cStatusMonitorDisableReq, null, cStatusMonitorDisableCfm, 3, null);     // stop status notifications before the socket goes
                SOLNOTECTcp tcp;
                // Bumping _generation under _linkLock makes any Establish still running discard
                // its result, and clearing _tcp makes Login, Request and Offline treat the old
                // socket as superseded; the socket is disposed after the lock, and by then its
                // disconnect callback finds tcp != _tcp and returns.
                lock (_linkLock) { _generation++; _ready = false; _keepAlive?.Dispose(); _keepAlive = null; _retry?.Dispose(); _retry = null; tcp = _tcp; _tcp = null; }
                tcp?.Dispose();
                _queue?.Stop(false);
                _queue?.Dispose();
                _queue = null;
                isLinked = false;
                isOnline = false;
            }
            catch(Exception ex)
            {
                onException?.Invoke("CPLLCVELUX::UnLink()", ex);
            }
        }

        /// <summary>Propagates the console to the link and every node and scene.</summary>
        public void setConsole(Action<string> console)
        {
            console?.Invoke("CPLLCVELUX::setConsole()");
            onConsole = console;
            // Nodes and Scenes are snapshots, so devices created later get the console from
            // Refresh, which copies onConsole into each new node and scene.
            SOLNOTECTcp tcp = _tcp;
            if (tcp != null) tcp.onConsole = console;
            foreach (VeluxNode node in Nodes) node.onConsole = console;
            foreach (VeluxScene scene in Scenes) scene.onConsole = console;
        }

        /// <summary>
        /// Test a password: links, authenticates, disconnects.  null = inconclusive.
        /// Slip is used directly rather than through PCQueue - with no device behind it, queue
        /// priority would only delay the login confirmation.
        /// </summary>
        public bool? checkLogin(string host, int port, string password)
        {
            onConsole?.Invoke(string.Format("CPLLCVELUX::checkLogin({0}, {1}, {2})", "FuncName", host, port, "****"));

            int         state = -1;
            // The probe uses its own slip decoder, event and socket, so it never touches the live
            // link's transaction slot, lists or queue.
            ManualResetEvent evt = new ManualResetEvent(false);
            SOLNOTECSlip   sl = new SOLNOTECSlip();
            SOLNOTECTcp    tcp = new SOLNOTECTcp { useTls = true, autoReconnect = false, connectTimeout = 5, traceRx = false };

            try
            {
                sl.onFrame = frame =>
                {
                    // Only the password confirmation is examined; its status byte is kept as state
                    // and the event is signalled, and every other frame is ignored.
                    if (VeluxFrame.parse(frame, out ushort type, out byte[] data))
                        if (type == cPasswordEnterCfm && data.Length >= 1)
                        { state = data[0]; evt.Set(); }
                };
                tcp.onRx = sl.add;
                // A connection failure, a send failure and five seconds without a confirmation all
                // return null rather than false, since none of them shows the password to be
                // wrong.
                if (!tcp.Link(host, port > 0 ? port : cPort, true)) return null;
                if (!tcp.TxSend(VeluxFrame.build(cPasswordEnterReq, VeluxFrame.password(password)))) return null;
                if (!evt.WaitOne(TimeSpan.FromSeconds(5))) return null;

                onConsole?.Invoke(string.Format("CPLLCVELUX::checkLogin({0}) state {1}", "FuncName", state));
                // A state of 0 returns true, 1 returns false, and any other value stays
                // inconclusive.
                if (state == 0) return true;
                if (state == 1) return false;
                return null;
            }
            catch(Exception ex)
            {
                onException?.Invoke("CPLLCVELUX::checkLogin()", ex);
            }
            finally { tcp.Dispose(); evt.Dispose(); }
            // The finally block disposes the socket and event on every path, including the early
            // returns inside the try.
            return null;
        }

        /// <summary>Connect, authenticate and discover.  Returns false on hard errors.</summary>
        public bool Link(string host, int port, string password, bool scenes = true)
        {
            onConsole?.Invoke(string.Format("CPLLCVELUX::Link({0}, {1}, {2}, {3}, {4})", "FuncName", host, port, "****", scenes));

            try
            {
                // A disposed instance is never relinked; the caller has to construct a new one.
                if (_disposed) return false;
                // UnLink first drops any previous socket, timers and queue, and bumps the
                // generation so an older Establish still in flight discards its result.
                UnLink();

                _host = (host ?? string.Empty).Trim();
                // A port of zero or below falls back to cPort, so Link(host, 0, pw) connects on
                // 51200.
                _port = port > 0 ? port : cPort;
                _password = password ?? string.Empty;
                _discoverScenes = scenes;

                Address = _host;
                // Clearing these flags lets a new link try the password again, and makes the next
                // Refresh announce every device between onBegin and onEnd.
                _loginRejected = false;
                _announced = false;
                _slip.reset();

                // Unsolicited frames go through this queue, so the socket thread never raises device events.
                _queue = new PCQueue<byte[]>("FuncName", ThreadPriority.Normal, 500);
                _queue.onDequeued = Push;

                SOLNOTECTcp tcp = new SOLNOTECTcp
                {
                    useTls = true, autoReconnect = true, reconnectDelay = cReconnectSeconds, connectTimeout = cRequestSeconds, traceRx = false,
                    onConsole = onConsole, onException = onException,
                };
                tcp.onRx = _slip.add;     // whole frames only, never a raw byte count
                bool dropped = false;     // this socket has disconnected, so its next connect is a reconnect
                // This runs whenever the socket connects, and starting the queue here is what lets
                // queued unsolicited frames reach Push.  Link logs in after the first connect; a
                // reconnect comes on the socket's receive thread, which the answers need, so the
                // login runs again on a timer thread.
                tcp.onConnected = () =>
                {
                    onConsole?.Invoke("CPLLCVELUX::Link() connected");
                    isLinked = true;
                    _queue?.Start();
                    if (!dropped) return;
                    lock (_linkLock)
                    {
                        if (tcp != _tcp) return;     // relinked meanwhile - the new link logs in itself
                        _retry?.Dispose();
                        _retry = new SOLNOTECTimer(() => Login(tcp), 0, false, true);
                    }
                };
                // The handler captures this tcp, so Offline can ignore a disconnect from a socket
                // that is no longer _tcp.
                tcp.onDisconnected = () =>
                {
                    onConsole?.Invoke("CPLLCVELUX::Link() disconnected");
                    dropped = true;
                    Offline(tcp);
                };
                lock (_linkLock)
                {
                    // _disposed is rechecked under _linkLock because Dispose may have run since
                    // the first check; in that case the new socket is disposed here instead of
                    // being installed.
                    if (_disposed) { tcp.Dispose(); return false; }
                    _tcp = tcp;
                }
                isLinked = true;

                // A failed connect raises onError and onInvalidIP and returns false without
                // attempting a login.
                if (!tcp.Link(_host, _port, true))
                {
                    onError?.Invoke(string.Format("CPLLCVELUX::Link() unable to connect to {0}:{1}", _host, _port));
                    onInvalidIP?.Invoke();
                    return false;
                }
                // An inconclusive login (null) becomes false here, although Login may already have
                // scheduled a retry that can still bring the link up.
                return Login(tcp).GetValueOrDefault();
            }
            catch(Exception ex)
            {
                onException?.Invoke("CPLLCVELUX::Link()", ex);
            }
            return false;
        }

        /// <summary>Authenticate, rebuild the node and scene tables; on an inconclusive result retry later.</summary>
        private bool? Login(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("CPLLCVELUX::Login()");

            // Establish returns true or false once the outcome is decided; null means no answer, a
            // dropped link or an exception, and only null schedules a retry.
            bool? rdy = Establish(tcp);
            if (rdy != null) return rdy;

            lock (_linkLock)
            {
                // No retry is scheduled if the instance is disposed, this socket has been
                // replaced, the link is already ready, or the socket is not connected.
                if (_disposed || tcp != _tcp || _ready || !tcp.isConnected) return null;     // torn down, or something else got there first
                _retry?.Dispose();
                // The timer calls Login again with the same tcp after cReconnectSeconds, so a
                // retry chain stays pinned to one socket and ends when one of those checks fails
                // or Establish decides; replacing _retry disposes any older pending timer.
                _retry = new SOLNOTECTimer(() => Login(tcp), cReconnectSeconds, false, false);
            }
            onConsole?.Invoke(string.Format("CPLLCVELUX::Login({0}) dropped - retrying in {1}s", "FuncName", cReconnectSeconds));
            return null;
        }

        /// <summary>
        /// Authenticate, discover nodes & scenes, push the time.  Only one rebuild runs at a time;
        /// the link generation check under _linkLock discards a result whose link was dropped meanwhile.
        /// </summary>
        private bool? Establish(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("CPLLCVELUX::Establish()");

            // _establishLock keeps a timed retry and a Link-driven login from running discovery at
            // the same time, since both use _listed and the listing lists.
            lock (_establishLock)
            {
                int     generation;
                byte[]  rsp;

                try
                {
                    lock (_linkLock)
                    {
                        // A replaced socket gives null, an earlier rejection gives false without
                        // resending the password, and a link that is already ready gives true
                        // without a rebuild.
                        if (_disposed || tcp != _tcp) return null;
                        if (_loginRejected) return false;
                        if (_ready) return true;
                        generation = _generation;
                    }

                    // The password is sent to this pinned tcp; a missing confirmation returns
                    // null, which leads Login to retry.
                    rsp = Request(cPasswordEnterReq, VeluxFrame.password(_password), cPasswordEnterCfm, cRequestSeconds, tcp);
                    if (rsp == null) { onError?.Invoke("CPLLCVELUX::Establish() no response to login"); return null; }
                    // An empty confirmation or any nonzero first byte counts as a rejection:
                    // autoReconnect is switched off and the socket is unlinked so the same
                    // password is not sent again, and _loginRejected blocks later Establish calls.
                    if (rsp.Length == 0 || rsp[0] != 0)
                    {
                        _loginRejected = true;     // wrong password - retrying will not help
                        tcp.autoReconnect = false;
                        tcp.UnLink();
                        onError?.Invoke("CPLLCVELUX::Establish() login rejected - wrong password?");
                        onInvalidLogin?.Invoke();
                        return false;
                    }

                    // GetVersion, GetState and SetTime are best effort; if they fail, only the
                    // related properties stay unset.
                    GetVersion(tcp);
                    // Status monitoring is turned off first and enabled again only after the state
                    // and time requests; a failed enable is reported but does not stop the login.
                    Request(cStatusMonitorDisableReq, null, cStatusMonitorDisableCfm, cRequestSeconds, tcp);

                    GetState(tcp);                                          // gateway state - best effort
                    SetTime(tcp);

                    if (Request(cStatusMonitorEnableReq, null, cStatusMonitorEnableCfm, cRequestSeconds, tcp) == null)
                        onError?.Invoke("CPLLCVELUX::Establish() node change notification not confirmed");

                    // Nodes are fetched before any live state changes, so a failed discovery
                    // leaves _ready false and the existing tables untouched, and returns null so
                    // Login retries.
                    List<byte[]> nodes = GetAllNodesInformation(tcp);      // fail before touching live state
                    if (nodes == null) { onError?.Invoke("CPLLCVELUX::Establish() node discovery failed"); return null; }
                    // A null scene listing is tolerated: Refresh receives an empty list through
                    // the ?? below, and scenes it already knows are then taken offline.
                    List<KeyValuePair<int, string>> scenes = _discoverScenes ? GetSceneList(tcp) : new List<KeyValuePair<int, string>>();

                    lock (_linkLock)
                    {
                        // If UnLink or Offline changed the generation during discovery, the
                        // results belong to a dead socket and are dropped; otherwise ready, online
                        // and the keep-alive timer are set together under the lock.
                        if (_disposed || tcp != _tcp || generation != _generation) { onConsole?.Invoke("CPLLCVELUX::Establish() link obsolete - discarding"); return null; }
                        _ready   = true;
                        isOnline = true;
                        _keepAlive?.Dispose();
                        _keepAlive = new SOLNOTECTimer(KeepAlive, cPingSeconds, true, false);
                    }
                    // Refresh runs after _linkLock is released but still inside _establishLock, so
                    // device events are raised without holding the link lock.
                    Refresh(nodes, scenes ?? new List<KeyValuePair<int, string>>());

                    return true;
                }
                catch(Exception ex)
                {
                    onException?.Invoke("CPLLCVELUX::Establish()", ex);
                }
                // An exception also yields null, so Login treats it as inconclusive and schedules
                // a retry.
                return null;
            }
        }

        /// <summary>Apply a node dump: add, update and delete in one pass, then open Simpl once.</summary>
        private void Refresh(List<byte[]> nodes, List<KeyValuePair<int, string>> scenes)
        {
            onConsole?.Invoke(string.Format("CPLLCVELUX::Refresh({0}) {1} nodes, {2} scenes, begun {3}", "FuncName", nodes.Count, scenes.Count, _announced));

            List<SOLNOTECBaseDevice>   add = new List<SOLNOTECBaseDevice>();
            List<SOLNOTECBaseDevice>   upd = new List<SOLNOTECBaseDevice>();
            HashSet<string>         keep = new HashSet<string>();     // IDs still present after this pass

            foreach (byte[] entry in nodes)
            {
                // Entries shorter than 99 bytes are skipped before the fixed-offset reads below.
                if (entry.Length < 99) continue;
                byte    nodeId  = entry[0];
                string  name    = VeluxFrame.text(entry, 4, 64);
                ushort  nodeType = VeluxFrame.u16(entry, 69);
                // The 8 bytes at offset 76 become a 16-digit hex string; for example, bytes 12 AB
                // 00 00 00 00 00 01 give "12AB000000000001".
                string  serial  = BitConverter.ToString(entry, 76, 8).Replace("-", string.Empty);
                if (serial == "0000000000000000") serial = string.Empty;     // all zero, not a serial

                VeluxNode node;
                bool      isNew;
                lock (_nodeMap)
                {
                    // A known ID reuses its device so the Simpl side keeps the same object across
                    // rebuilds; a new node is stored in the map only after configure accepts it.
                    isNew = !_nodeMap.TryGetValue(nodeId, out node);
                    if (isNew) node = new VeluxNode(this, nodeId) { onConsole = onConsole };
                }

                // When configure returns false the node is skipped: a new node never enters the map,
                // and an existing one stays out of keep, so it is taken offline below.
                if (!node.configure(nodeType, name, entry[73], entry[3], entry[74] == 1, serial))
                {
                    onConsole?.Invoke(string.Format("CPLLCVELUX::Refresh({0}) skipping node {1} '{2}' order id {3}", "FuncName", nodeId, name, nodeType));
                    continue;
                }
                node.Address = _host;
                // Tilt is read from the parameter slot at 87 + 2 × TiltParameter, so a
                // TiltParameter of 3 reads offsets 93 and 94.
                node.ingest(entry[84], VeluxFrame.u16(entry, 85), VeluxFrame.u16(entry, 87), VeluxFrame.u16(entry, 87 + 2 * node.TiltParameter));
                lock (_nodeMap) _nodeMap[nodeId] = node;
                // keep holds device ID strings (node.ID), which is what the offline sweep compares
                // against.
                keep.Add(node.ID);
                (isNew ? add : upd).Add(node);
            }

            // Scenes carry nothing but an ID and a title - positions are nodes'.
            foreach (KeyValuePair<int, string> entry in scenes)
            {
                VeluxScene scene;
                bool       isNew;
                // A new scene is inserted in the same locked step as the lookup, so two passes
                // cannot create two devices for one scene ID.
                lock (_sceneMap) { isNew = !_sceneMap.TryGetValue(entry.Key, out scene); if (isNew) { scene = new VeluxScene(this, entry.Key, entry.Value) { onConsole = onConsole, Address = _host }; _sceneMap[entry.Key] = scene; } }

                if (!isNew) scene.configureName(entry.Value);     // renamed during a rebuild - keep the device
                keep.Add(scene.ID);
                // Every listed scene is brought online and added to the update or add list, even
                // when nothing about it changed.
                scene.reportAvailable(true);
                (isNew ? add : upd).Add(scene);
            }

            // Devices no longer reported go offline.  New devices are announced between onBegin and
            // onEnd on the first pass, and thereafter only when new ones appear.
            foreach (VeluxNode node in Nodes)
                if (!keep.Contains(node.ID) && node.reportAvailable(false)) upd.Add(node);
            // A device is added to upd only when reportAvailable(false) returns true.
            foreach (VeluxScene scene in Scenes)
                if (!keep.Contains(scene.ID) && scene.reportAvailable(false)) upd.Add(scene);

            // For example, the first Refresh after Link with three nodes and no scenes raises
            // onBegin, three onAdd calls and onEnd; a later rebuild with no new IDs skips that
            // block and only raises onUpdate.
            if (!_announced || add.Count > 0)
            {
                _announced = true;
                onBegin?.Invoke();
                foreach (SOLNOTECBaseDevice device in add) onAdd?.Invoke(device);
                onEnd?.Invoke();
            }
            // Updates are raised after the add block for every listed device, whether or not it
            // changed, plus the devices just taken offline.
            foreach (SOLNOTECBaseDevice device in upd) onUpdate?.Invoke(device);
        }

        /// <summary>Socket closed: abort any command in flight and stop talking until relinked.</summary>
        private void Offline(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("CPLLCVELUX::Offline()");
            try
            {
                lock (_linkLock)
                {
                    if (tcp != _tcp) return;     // the software was relinked - ignore this link's ghost disconnect
                    _generation++;     // obsolete any login or establish still in flight
                    _ready = false;
                    isOnline = false;
                    _keepAlive?.Dispose();
                    _keepAlive = null;
                }
                _slip.reset();     // no half-built frame survives a reset
                // Setting _confirmed under _waitLock wakes a waiting Request with whatever
                // _confirm holds, normally null, so it returns at once instead of waiting out its
                // timeout.
                lock (_waitLock) _confirmed.Set();     // free anyone blocked on a confirmation
                // This ends any listing wait early; GetAllNodesInformation then finds the socket
                // disconnected and returns null.
                _listed.Set();

                // onUpdate is raised only for devices whose reportAvailable(false) returned true.
                foreach (VeluxNode node in Nodes) if (node.reportAvailable(false)) onUpdate?.Invoke(node);
                foreach (VeluxScene scene in Scenes) if (scene.reportAvailable(false)) onUpdate?.Invoke(scene);
            }
            catch(Exception ex)
            {
                onException?.Invoke("CPLLCVELUX::Offline()", ex);
            }
        }

        /// <summary>Keep-alive tick - runs on a timer thread.</summary>
        private void KeepAlive()
        {
            onConsole?.Invoke("CPLLCVELUX::KeepAlive()");
            // GetState(null) sends on whatever _tcp is current; the reply only updates
            // GatewayState.
            if (_ready) GetState(null);     // query state - harmless, and the reply proves the link is alive
        }

        /// <summary>Gateway firmware and protocol versions.</summary>
        private void GetVersion(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("CPLLCVELUX::GetVersion()");

            // Firmware needs at least 9 bytes, but only bytes 1 to 5 are formatted; bytes 0, 2, 0,
            // 0, 71 would give "0.2.0.0.71".
            byte[]  rsp = Request(cGetVersionReq, null, cGetVersionCfm, cRequestSeconds, tcp);
            if (rsp != null && rsp.Length >= 9)
                FirmwareVersion = string.Format("{0}.{1}.{2}.{3}.{4}", rsp[1], rsp[2], rsp[3], rsp[4], rsp[5]);

            rsp = Request(cGetProtocolVersionReq, null, cGetProtocolVersionCfm, cRequestSeconds, tcp);
            // The protocol version is two 16-bit values joined with a dot, so 3 and 14 give
            // "3.14".
            if (rsp != null && rsp.Length >= 4) ProtocolVersion = string.Format("{0}.{1}", VeluxFrame.u16(rsp, 0), VeluxFrame.u16(rsp, 2));

            onConsole?.Invoke("CPLLCVELUX::GetVersion() " + FirmwareVersion + " / " + ProtocolVersion);
        }

        /// <summary>Gateway state - feedback only, never gates anything.</summary>
        private void GetState(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("CPLLCVELUX::GetState()");

            byte[]  rsp = Request(cGetStateReq, null, cGetStateCfm, cRequestSeconds, tcp);
            // Any reply of at least one byte sets GatewayState to its first byte; a failed request
            // leaves the previous value in place.
            if (rsp != null && rsp.Length >= 1) GatewayState = rsp[0];
        }

        /// <summary>Push the current UTC time to the gateway.</summary>
        private void SetTime(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("CPLLCVELUX::GetTime()");

            byte[]  buf = new byte[4];     // seconds past the Unix epoch - the only request field
            // The cast drops fractional seconds, so 100.9 seconds past the epoch is sent as 100.
            VeluxFrame.put32(buf, 0, (uint)(DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds);
            Request(cSetUtcReq, buf, cSetUtcCfm, cRequestSeconds, tcp);
        }

        /// <summary>List every node.  The listing ends with a finished notification, or the wait times out.</summary>
        private List<byte[]> GetAllNodesInformation(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("CPLLCVELUX::GetAllNodesInformation()");
            // The list is cleared and _listed reset before sending, so entries or a finished
            // notice from an earlier listing cannot end or fill this one.
            lock (_nodeList) _nodeList.Clear();
            _listed.Reset();

            byte[]  rsp = Request(cGetAllNodesReq, null, cGetAllNodesCfm, cRequestSeconds, tcp);
            // Without a confirmation the result is null, which Establish treats as a failed
            // discovery.
            if (rsp == null || rsp.Length < 2) return null;

            if (rsp[0] == 1 || rsp[1] == 0)     // rejected, or an empty network
                return new List<byte[]>();

            // A timeout is only logged; whatever entries arrived before it are used.
            if (!_listed.WaitOne(TimeSpan.FromSeconds(cListSeconds))) onConsole?.Invoke("CPLLCVELUX::GetAllNodesInformation() listing timed out");
            // The result is null if the link was replaced or dropped during the wait, including
            // when Offline set _listed to wake it.
            if (tcp != _tcp || !tcp.isConnected) return null;
            lock (_nodeList) return _nodeList.ToList();
        }

        /// <summary>List every scene.</summary>
        private List<KeyValuePair<int, string>> GetSceneList(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("CPLLCVELUX::GetSceneList()");
            lock (_sceneList) _sceneList.Clear();
            _listed.Reset();

            byte[]  rsp = Request(cGetSceneListReq, null, cGetSceneListCfm, cRequestSeconds, tcp);
            // A missing confirmation gives null and a first byte of zero gives an empty list
            // without waiting for a listing.
            if (rsp == null || rsp.Length < 1) return null;
            if (rsp[0] == 0) return new List<KeyValuePair<int, string>>();

            // Unlike the node listing, the link is not rechecked after this wait; whatever entries
            // arrived are returned.
            if (!_listed.WaitOne(TimeSpan.FromSeconds(cListSeconds))) onConsole?.Invoke("CPLLCVELUX::GetSceneList() listing timed out");
            lock (_sceneList) return _sceneList.ToList();
        }

        /// <summary>
        /// Transact - claim the slot, send, wait for the confirmation.  tcp pins the transaction
        /// to one link, so a superseded link is never written to.  null = the live link.
        /// </summary>
        private byte[] Request(ushort type, byte[] data, ushort wait, int seconds, SOLNOTECTcp tcp)
        {
            onConsole?.Invoke(string.Format("CPLLCVELUX::Request({0}) 0x{1:X4}", "FuncName", type));

            SOLNOTECTcp    target;
            lock (_requestLock)     // one command at a time - the gateway serialises them anyway
            {
                // A null tcp means the current _tcp; a pinned tcp that is no longer _tcp returns
                // null without sending.
                target = tcp ?? _tcp;
                if (target == null || target != _tcp) return null;

                // The slot is armed before sending, so a fast confirmation on the socket thread
                // cannot arrive before _waitType names it.
                lock (_waitLock)
                {
                    _waitType = wait;
                    _confirm = null;
                    _error = -1;
                    _confirmed.Reset();
                }

                if (!target.TxSend(VeluxFrame.build(type, data)))
                {
                    onConsole?.Invoke(string.Format("CPLLCVELUX::Request({0}) 0x{1:X4} send failed", "FuncName", type));
                    return null;
                }
                // The wait ends on the matching confirmation, a gateway error notification,
                // Offline, or after the given number of seconds.
                bool got = _confirmed.WaitOne(TimeSpan.FromSeconds(seconds));
                lock (_waitLock)
                {
                    // The caller gets the confirmation data if it arrived, otherwise null; an
                    // error notification leaves _confirm null, so it also yields null and reports
                    // the code through onError. Clearing _waitType sends later frames of this type
                    // to the queue.
                    byte[]  rsp = _confirm;
                    int     err = _error;
                    _waitType = 0;
                    if (err >= 0)
                        onError?.Invoke(string.Format("CPLLCVELUX::Request() 0x{0:X4} rejected - {1}", type, VeluxCommand.error(err)));
                    else if (!got)
                        onConsole?.Invoke(string.Format("CPLLCVELUX::Request({0}) 0x{1:X4} timed out", "FuncName", type));
                    return rsp;
                }
            }
        }

        /// <summary>Transaction id, never zero.</summary>
        private ushort NextTransactionId()
        {
            // The counter is masked to 16 bits and zero is skipped: if it reaches 65535, the next
            // increment gives 65536 & 0xFFFF = 0, so it increments again to 65537, which returns
            // 1.
            int     id = Interlocked.Increment(ref _transactionId) & 0xFFFF;
            if (id == 0) id = Interlocked.Increment(ref _transactionId) & 0xFFFF;
            return (ushort)id;
        }

        /// <summary>Every frame, on the socket thread - must never run Simpl callbacks or wait.</summary>
        private void OnFrame(byte[] frame)
        {
            if (!VeluxFrame.parse(frame, out ushort type, out byte[] data))
            {
                onConsole?.Invoke("CPLLCVELUX::Parse() bad frame " + BitConverter.ToString(frame));
                return;
            }

            // Discovery
            if (type == cGetAllNodesNtf)
            {
                // Each node entry is kept whole; Refresh reads its fields at fixed offsets.
                lock (_nodeList) _nodeList.Add(data);
            }
            else if (type == cGetAllNodesFinishedNtf)
            {
                _listed.Set();
            }
            else if (type == cGetSceneListNtf)
            {
                OnSceneList(data);
            }

            // Gateway error - fails the transaction in flight
            else if (type == cErrorNtf)
            {
                // An empty error payload logs -1 but stores 0 in _error, so Request still reports
                // a rejection.
                onConsole?.Invoke(string.Format("CPLLCVELUX::Parse({0}) status 0x{1:X4}", "FuncName", data.Length == 0 ? -1 : data[0]));
                // An error notification fails whichever transaction is waiting, whatever its type.
                lock (_waitLock)
                    if (_waitType != 0) { _error = data.Length == 0 ? 0 : data[0]; _confirmed.Set(); }
            }

            // Confirmation for the waiter, anything else to the queue
            else
            {
                lock (_waitLock)
                    if (_waitType != 0 && type == _waitType)
                    { _confirm = data; _confirmed.Set(); return; }
                _queue?.TryEnqueue(frame);
            }
        }

        /// <summary>Scene list chunk - the last one reports no scenes remaining.</summary>
        private void OnSceneList(byte[] data)
        {
            // A chunk shorter than two bytes is taken as the end of the listing.
            if (data.Length < 2) { _listed.Set(); return; }
            // The first byte is the entry count, and each entry is 65 bytes: an ID byte, then a
            // 64-byte name. A count of 2 puts entries at offsets 1 and 66 and needs at least 131
            // bytes; the loop stops early if the data is shorter.
            int     count = data[0];
            lock (_sceneList)
                for (int i = 0; i < count && 1 + i * 65 + 65 <= data.Length; i++)
                {
                    int pos = 1 + i * 65;
                    _sceneList.Add(new KeyValuePair<int, string>(data[pos], VeluxFrame.text(data, pos + 1, 64)));
                }
            // A final byte of zero marks the last chunk and releases GetSceneList's wait.
            if (data[data.Length - 1] == 0) _listed.Set();
        }

        /// <summary>Unsolicited notification, already through the queue - safe to parse and raise events.</summary>
        private void Push(byte[] frame)
        {
            // Push runs on the queue thread, so it can raise device events that OnFrame must not.
            if (!VeluxFrame.parse(frame, out ushort type, out byte[] data)) return;
            onConsole?.Invoke(string.Format("CPLLCVELUX::Push({0}) 0x{1:X4} {2}", "FuncName", type, BitConverter.ToString(data)));

            try
            {
                switch (type)
                {
                    case cNodePositionChangedNtf:
                        // The notification carries the node ID at offset 0, the state at 1, the
                        // current value at 2 and the target at 4; the whole payload is passed on
                        // so PositionChanged can read the tilt slot.
                        if (data.Length >= 14) PositionChanged(data[0], data[1], VeluxFrame.u16(data, 2), VeluxFrame.u16(data, 4), data);
                        break;

                    case cNodeInformationChangedNtf:     // rename
                        // The payload carries the node ID, then a 64-byte name at offset 1;
                        // onUpdate fires only when configureName returns true.
                        if (data.Length >= 65)
                        {
                            VeluxNode node = FindNode(data[0]);
                            if (node != null && node.configureName(VeluxFrame.text(data, 1, 64)))
                                onUpdate?.Invoke(node);
                        }
                        break;

                    case cCommandRunStatusNtf:     // per-command outcome
                        if (data.Length >= 9)
                        {
                            byte reply = data[8];
                            // The node ID is at offset 3 and the run status at 7; status 1 is only
                            // logged, and any status other than 2 updates the node's position.
                            if (data[7] == 1)     // execution failed
                                onConsole?.Invoke(string.Format("CPLLCVELUX::Push({0}) node {1} run status {2}", "FuncName", data[3], reply));
                            if (data[7] != 2)     // no longer active
                            {
                                VeluxNode node = FindNode(data[3]);
                                // When byte 4 is zero, the 16-bit value at offset 5 becomes the
                                // position; any other value there stores cPositionUnknown.
                                ushort pos = data[4] == 0 ? VeluxFrame.u16(data, 5) : cPositionUnknown;
                                if (node != null && node.reportMain(pos)) onUpdate?.Invoke(node);
                            }
                        }
                        break;

                    case cSceneInformationChangedNtf:
                        // Scene information changes are only logged; the scene table changes only
                        // on the next Establish.
                        onConsole?.Invoke("CPLLCVELUX::Push() CS session closed");
                        break;
                }
            }
            catch(Exception ex)
            {
                onException?.Invoke("CPLLCVELUX::Push()", ex);
            }
        }

        /// <summary>Apply a position update.</summary>
        private void PositionChanged(int nodeId, int state, ushort current, ushort target, byte[] data)
        {
            VeluxNode   node = FindNode(nodeId);
            if (node == null) return;

            // Tilt comes from the parameter slot at 4 + 2 × TiltParameter, so a TiltParameter of 2
            // reads offsets 8 and 9.
            ushort t = node.TiltParameter > 0 ? VeluxFrame.u16(data, 4 + 2 * node.TiltParameter) : cPositionUnknown;     // F7FF = no tilt
            // onUpdate is raised only when ingest returns true.
            if (node.ingest(state, current, target, t)) onUpdate?.Invoke(node);
        }

        /// <summary>
        /// Returns null for an unknown ID, for example a notification about a node the last listing
        /// skipped.
        /// </summary>
        private VeluxNode FindNode(int nodeId)
        {
            lock (_nodeMap) return _nodeMap.TryGetValue(nodeId, out VeluxNode node) ? node : null;
        }

        /// <summary>Send a command to one node: the main parameter value, plus a functional parameter at index 1-16.</summary>
        private bool Command(VeluxNode node, ushort value, int index, ushort orientation)
        {
            onConsole?.Invoke(string.Format("CPLLCVELUX::Command({0}) node {1} value {2} index {3} orientation {4}",
                "FuncName", node.NodeID, value, index, orientation));

            // The command is refused while not ready, with the node name in the error, before any
            // buffer is built.
            if (!_ready) { onError?.Invoke("CPLLCVELUX::Command() " + node.Name + " - not connected"); return false; }

            // Layout of the 66 bytes: transaction ID at 0–1, header bytes at 2–4, parameter flags
            // at 5, main value at 7, functional parameters at 7 + 2 × index, the node count at 41
            // and the node list from 42.
            byte[]  buf = new byte[66];
            VeluxFrame.put16(buf, 0, NextTransactionId());
            buf[2] = 1;     // command originator
            buf[3] = cPriority;     // priority level
            buf[4] = 0;     // main parameter active

            // For index 1 to 8, one bit in byte 5 is set, counting down from the top bit: index 1
            // gives 0x80 and index 3 gives 0x20.
            if (index >= 1 && index <= 8) buf[5] = (byte)(0x80 >> (index - 1));
            VeluxFrame.put16(buf, 7, value);
            // The orientation value goes into the functional parameter slot, so index 3 writes
            // offsets 13 and 14; an index of 0 writes nothing extra.
            if (index >= 1 && index <= 16) VeluxFrame.put16(buf, 7 + 2 * index, orientation);

            buf[41] = 1;                          // one node
            buf[42] = (byte)node.NodeID;

            byte[]  rsp = Request(cCommandSendReq, buf, cCommandSendCfm, cRequestSeconds, null);
            // Success requires a confirmation of at least three bytes whose third byte is 1.
            bool    ok = rsp != null && rsp.Length >= 3 && rsp[2] == 1;
            if (!ok) onError?.Invoke("CPLLCVELUX::Command() rejected " + node.Name);
            return ok;
        }

        /// <summary>Drive a node to a 0.00-1.00 position fraction - 0 closed, 1 open.</summary>
        internal void SetPosition(VeluxNode node, double value)
        {
            onConsole?.Invoke(string.Format("CPLLCVELUX::Position({0}) {1} = {2}", "FuncName", node.Name, value));
            // The node starts moving toward value and onUpdate fires only after a confirmed
            // command; later position notifications in Push set its position.
            try { if (Command(node, VeluxFrame.raw(value), 0, 0x0000)) { node.beginMove(value); onUpdate?.Invoke(node); } }
            catch(Exception ex) { onException?.Invoke("CPLLCVELUX::Position()", ex); }
        }

        /// <summary>Hold a node at its current position - stops any movement.</summary>
        internal void Stop(VeluxNode node)
        {
            onConsole?.Invoke("CPLLCVELUX::Ventilation() " + node.Name);
            // Stop sends cPositionCurrent as the main value with no functional parameter; any
            // rejection is reported by Command.
            try { Command(node, cPositionCurrent, 0, 0x0000); }
            catch(Exception ex) { onException?.Invoke("CPLLCVELUX::Ventilation()", ex); }
        }

        /// <summary>Drive a node's tilt to a 0.00-1.00 fraction - 0 closed, 1 open.</summary>
        internal void SetTilt(VeluxNode node, double value)
        {
            onConsole?.Invoke(string.Format("CPLLCVELUX::Tilt({0}) {1} = {2}", "FuncName", node.Name, value));
            try
            {
                if (node.TiltParameter <= 0) return;     // not a tilt-type node - nothing to drive
                // The main value is cPositionTarget, and the tilt goes into the node's
                // TiltParameter slot; node.tilt is updated only after the gateway confirms.
                if (Command(node, cPositionTarget, node.TiltParameter, VeluxFrame.rawTilt(value))) { node.tilt = VeluxNode.clamp(value); onUpdate?.Invoke(node); }
            }
            catch(Exception ex) { onException?.Invoke("CPLLCVELUX::Tilt()", ex); }
        }

        /// <summary>Trigger a scene.</summary>
        internal void Activate(VeluxScene scene)
        {
            onConsole?.Invoke("CPLLCVELUX::Scene() " + scene.Name);
            try
            {
                // The same readiness check as Command applies, so nothing is sent before Establish
                // has finished.
                if (!_ready) { onError?.Invoke("CPLLCVELUX::Scene() " + scene.Name + " - not connected"); return; }

                byte[]  buf = new byte[6];
                VeluxFrame.put16(buf, 0, NextTransactionId());
                buf[2] = 1;     // command originator
                buf[3] = cPriority;     // priority level
                // The scene ID is sent as a single byte.
                buf[4] = (byte)scene.SceneID;
                buf[5] = 0;     // velocity

                byte[]  rsp = Request(cActivateSceneReq, buf, cActivateSceneCfm, cRequestSeconds, null);
                // A missing confirmation or a nonzero first byte is reported as a rejection; no
                // local state changes either way.
                if (rsp == null || rsp.Length < 1 || rsp[0] != 0) onError?.Invoke("CPLLCVELUX::Scene() rejected " + scene.Name);
            }
            catch(Exception ex) { onException?.Invoke("CPLLCVELUX::Scene()", ex); }
        }
    }
}

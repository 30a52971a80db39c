/*
 * Decides whether this node stays active or passive among peers it finds by UDP broadcast, and
 * keeps a shared list of those peers. A repeating send timer broadcasts a request and arms a wait
 * timer. Replies and requests from peers arrive through DataReceived and update the list. The list
 * is then judged by licence, role, other always-active peers and lowest IP. DataReceived and both
 * timer handlers run under one lock and share the wait-cycle and no-response counters, which hold
 * back the first decision until startup has had a chance to hear replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using NLog;

using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Eventhandler;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Interfaces.Platform;

using SystemTimer = System.Timers.Timer;

namespace Jalvorio.Net.Broadcast.Logic;

/// <summary>
/// Events are raised from timer threads and from the adapter's receive callback, so subscribers
/// must not assume a particular thread.
/// </summary>
public class BroadcastLogic : IBroadcastLogic
{
    #region Fields

    private const          string                 MilanixResponse   = "AWN-JALVORIO V {0} {1}";
    /// <summary>
    /// After the third send, the send timer switches from WaitInterval to this interval in
    /// milliseconds.
    /// </summary>
    private const          double                 CheckIntervalStandard = 15000;
    private const          double                 CheckIntervalStartup = 5000;
    private const          string                 NewRequest            = "from Jalvorio.Net";
    private const          string                 OldRequest            = "from BroadcastClient";
    private static readonly NLog.ILogger          s_Logger              = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Start interval of the send timer, and the fixed wait for replies after each broadcast, in
    /// milliseconds.
    /// </summary>
    private const          double                 WaitInterval         = 5000;

    /// <summary>
    /// Serializes DataReceived, SendRequestTimerElapsed and WaitForResponseTimerElapsed, which can
    /// run on different threads at once.
    /// </summary>
    private readonly Lock                           m_Guard = new ();
    private readonly IBroadcastAdapter              m_Adapter;
    private readonly IMilanixDomainFactory       m_DomainFactory;
    private readonly ILicenseInformation            m_LicenseInformation;
    private readonly INetworkInfo                   m_NetworkInfo;
    private readonly IJalvorioDataCollection          m_OtherNetmans;
    private readonly ISystemPlatform                m_Platform;
    private readonly IRuntimeSettings               m_RuntimeSettings;
    private          bool                           m_ConflictDetected;
    /// <summary>
    /// Counts wait-timer expiries with no reply. Any reply resets it to 0, and it is capped at 2
    /// once a decision may be made.
    /// </summary>
    private          long                           m_NoResponseCount;
    private          string?                        m_Response;
    private          SystemTimer?                   m_SendRequestForOtherJalvorioTimer;
    /// <summary>
    /// Counts broadcast rounds. A value above 1 means the first round is over, and once decisions
    /// start it is set back to 2.
    /// </summary>
    private          long                           m_WaitCycleOnStart;
    private          SystemTimer?                   m_WaitForResponseFromOtherJalvorioTimer;

    #endregion

    #region Constructors

    /// <summary>
    /// Handlers are attached before Init starts the send timer, so the first timer tick already
    /// sees a wired adapter. An exception from Init is logged and rethrown, so no half-built
    /// instance is returned.
    /// </summary>
    public BroadcastLogic(IMilanixDomainFactory domainFactory, IBroadcastAdapter adapter,
                          ISystemPlatform platform, ILicenseInformation licenseInformation,
                          INetworkInfo networkInfo, IJalvorioDataCollection otherJalvorioCollection,
                          IRuntimeSettings configuration)
    {
        m_DomainFactory = domainFactory;
        m_Platform = platform;
        m_LicenseInformation = licenseInformation;
        m_RuntimeSettings = configuration;
        m_Adapter = adapter;
        m_Adapter.DataReceived += DataReceived;
        m_NetworkInfo = networkInfo;
        m_NetworkInfo.NetworkAddressChanged += NetworkAddressChanged;
        m_OtherNetmans = otherJalvorioCollection;

        try
        {
            Init();
        }
        catch (Exception ex)
        {
            s_Logger.Error(ex, "ctor: {e}", ex);
            throw;
        }
    }

    #endregion

    #region Public

    public event EventHandler? ConflictChanged;

    public event EventHandler? NetmansChanged;

    public event EventHandler? StateChanged;

    /// <summary>
    /// Starts true in Init, so a node answers no requests until EvaluateNetworkManagerList has made
    /// it active.
    /// </summary>
    public bool BePassive { get; private set; }

    public bool ConflictDetected
    {
        get => m_ConflictDetected;
        // ConflictChanged is raised only on a real change, so repeated evaluations with the same
        // result stay silent.
        private set
        {
            if (m_ConflictDetected != value)
            {
                m_ConflictDetected = value;
                OnConflictChanged();
            }
        }
    }

    public bool Enabled { get; set; }

    /// <summary>
    /// Returns at once when disabled, before taking the lock. Inside the lock, replies
    /// ("AWN-JALVORIO") and requests ("AWN-REQUEST") update the peer list first; only then is the
    /// list evaluated, so a decision always sees the message just received.
    /// </summary>
    public void DataReceived(object? sender, ReceiveEventArgs e)
    {
        if (!Enabled)
        {
            return;
        }

        s_Logger.Trace($">(1) {e.Receive} on {e.ReceiverEndPoint} from {e.SenderEndPoint}");

        using (m_Guard.EnterScope())
        {
            try
            {
                s_Logger.Trace($"=(2) {e.Receive} on {e.ReceiverEndPoint} from {e.SenderEndPoint}");

                // Lets requests from this machine be told apart: they are never stored as peers,
                // and the answer rules in AnswerBroadcastRequest treat them differently.
                bool isLocalIp = m_NetworkInfo.IsLocalIP(e.SenderEndPoint.Address);

                if (e.Receive.StartsWith("AWN-JALVORIO"))
                {
                    // A reply means a peer is alive, so the pending no-response timeout must not
                    // fire for this round.
                    m_WaitForResponseFromOtherJalvorioTimer?.Stop();

                    Interlocked.Exchange(ref m_NoResponseCount, 0);
                    HandleResponseFromActiveJalvorio(e.Receive, e.SenderEndPoint);
                }
                else if (e.Receive.StartsWith("AWN-REQUEST"))
                {
                    if (!BePassive)
                    {
                        // Only an active node answers, so a passive one never advertises itself to
                        // other requesters.
                        AnswerBroadcastRequest(e.Receive, e.SenderEndPoint, isLocalIp, sender as Socket);
                    }

                    // A request from another host carrying either marker is recorded as a passive
                    // peer. Requests without a marker are answered but not stored.
                    if (!isLocalIp && (e.Receive.Contains(NewRequest) || e.Receive.Contains(OldRequest)))
                    {
                        HandleRequestFromPassiveJalvorio(e);
                    }
                }
                else
                {
                    s_Logger.Warn($"Unknown UDP receive {e.Receive}");
                }

                long waitCycle= Interlocked.Read(ref m_WaitCycleOnStart);
                s_Logger.Trace($"in cycle {waitCycle}");

                // An always-active node evaluates on every message, even during its first round.
                if (waitCycle > 1 || IsAlwaysActive())
                {
                    // Being here we have either received a response for our request (waitCycle 1) or second or later cycle. If still in first cycle of our request ignore broadcasts.
                    Interlocked.Exchange(ref m_WaitCycleOnStart, 2);
                    EvaluateNetworkManagerList();
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown while the logic is disabled are dropped without logging.
                if (Enabled)
                {
                    s_Logger.Warn(ex.Message ?? "");
                }
            }
        }

        s_Logger.Trace($"<(3) {e.Receive} on {e.ReceiverEndPoint} from {e.SenderEndPoint}");
    }

    #endregion

    #region Protected

    /// <summary>
    /// Unlike NetmansChanged and StateChanged, this event is raised even when Enabled is false.
    /// </summary>
    protected void OnConflictChanged()
    {
        ConflictChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Private

    /// <summary>
    /// Builds a new entry with the host name looked up from the IP and the given active flag,
    /// appends it to the shared list, and raises NetmansChanged.
    /// </summary>
    private void AddOtherJalvorio(bool isActive, string guid, Role role, string ip, string version, bool isProxy, string proxyIp)
    {
        s_Logger.Trace($"+++ adding other Jalvorio {role} {ip} active {isActive}");

        string hostname = GetHostname(ip);
        IJalvorioInternalData nmdata = m_DomainFactory.GetJalvorioInternalData(ip, guid, hostname, false);
        nmdata.IsProxy = isProxy;
        nmdata.ProxyIPAddresses = proxyIp;
        nmdata.Role = role;
        nmdata.Version = version;
        nmdata.UpdateInfo(ip, isActive);

        m_OtherNetmans.Add(nmdata);

        s_Logger.Trace($"+++ other Jalvorio {role} {ip} added");

        OnNetmansChanged();
    }

    /// <summary>
    /// Null checks come first, so a bad call throws even when no answer would be sent. The reply
    /// goes as unicast to the requester through the receiving socket.
    /// </summary>
    private void AnswerBroadcastRequest(string request, IPEndPoint ep, bool isLocalIp, Socket? receiver)
    {
        if (ep == null)
        {
            throw new ArgumentNullException("ep", "IPEndPoint ep");
        }

        if (string.IsNullOrEmpty(request))
        {
            throw new ArgumentNullException("request", "request");
        }

        // Without a socket no reply is possible. A new-style request from a local address is
        // skipped, because it comes from this machine.
        if (receiver == null || request.Contains(NewRequest) & isLocalIp)
        {
            return;
        }
        
        // Evaluates as (IsLicensed or local sender) or IsLiveStream. Unlicensed nodes outside
        // live-stream mode answer only local requesters.
        if (m_LicenseInformation.IsLicensed | isLocalIp || m_LicenseInformation.IsLiveStream)
        {
            m_Adapter.SendUnicastResponse(UpdateResponse(), ep, receiver);
        }
        else
        {
            s_Logger.Trace($"Network manager running in demo mode, request from {ep} ignored");
        }
    }

    /// <summary>
    /// Entry 0 is the own instance. When it is the only entry, nothing can be outdated.
    /// </summary>
    private void CleanupNetmans()
    {
        var outdatedNetmans = new List<IJalvorioInternalData>();

        if (m_OtherNetmans.Count == 1)
        {
            // Our instance is the only entry, no cleanup needed for the own one
            return;
        }

        // Dead entries are gathered into a separate list first, so the collection is not changed
        // while it is being enumerated.
        outdatedNetmans.AddRange(m_OtherNetmans.Collection.Where(nm => nm.IsDead));

        if (outdatedNetmans.Any())
        {
            foreach (IJalvorioInternalData nm in outdatedNetmans)
            {
                m_OtherNetmans.Remove(nm);
                s_Logger.Trace($"Removed outdated entry {nm.HostName} {nm.IPAddresses}");
            }
        }
    }

    /// <summary>
    /// Both mobile roles are sent as "+Mobile_Passive", and ExtractRole reads that back as
    /// Mobile_Off. Any role other than the three listed throws, which then fails the reply.
    /// </summary>
    private string EncodeRole()
    {
        return m_RuntimeSettings.Role switch
        {
                Role.NotAssigned    => "+Stationary",
                Role.Mobile_Passive => "+Mobile_Passive",
                Role.Mobile_Off     => "+Mobile_Passive",
                _                   => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// A conflict exists when this node and some other peer both count as always active; in that
    /// case passive stays false. A node that is neither in conflict nor always active turns passive
    /// in three cases: another always-active peer exists, an active peer has a lower winning IP, or
    /// this node is unlicensed while any active peer is seen. An always-active node always ends up
    /// active.
    /// </summary>
    private void EvaluateNetworkManagerList()
    {
        bool passive = false;
        IJalvorioInternalData[] activeNetmans = m_OtherNetmans.Collection
                                      .Where(n => n.OurInstance == false && n.IsActive == true)
                                      .Select(n => n).ToArray();

        // A peer counts as always active when its stored role is NotAssigned. That includes any
        // reply sent without a role token, since such a reply leaves the role at NotAssigned.
        bool alwaysActiveJalvorio = m_OtherNetmans.Collection
                                      .Where(n => n.OurInstance == false && n.Role == Role.NotAssigned)
                                      .Select(n => n).Any();

        s_Logger.Trace($"BroadcastLogic.EvaluateNetworkManagerList:  {activeNetmans.Count()} active netmans found, other alwaysActiveJalvorio={alwaysActiveJalvorio}");

        if (activeNetmans.Any())
        {
            foreach (IJalvorioInternalData n in activeNetmans)
            {
                s_Logger.Trace($"BroadcastLogic.EvaluateNetworkManagerList: Active jalvorio on IP: {n.IPAddresses}, lowest IP: {n.LowestIpAddress}");
            }
        }

        bool isAlwaysActive = IsAlwaysActive();
        bool conflict = isAlwaysActive && alwaysActiveJalvorio;
        s_Logger.Trace($"BroadcastLogic.EvaluateNetworkManagerList: isAlwaysActive={isAlwaysActive}, conflict={conflict}, passive=false");

        if (!conflict && !isAlwaysActive)
        {
            // Example: an unlicensed node that sees one active Mobile_Off peer with a higher IP
            // still turns passive through the third term.
            passive = alwaysActiveJalvorio || HasJalvorioWithLowerIp(activeNetmans)
                   || (!m_LicenseInformation.IsLicensed && activeNetmans.Any());

            s_Logger.Trace($"BroadcastLogic.EvaluateNetworkManagerList: passive={passive}, BePassive={BePassive}");
        }

        SetPassiveState(passive);

        ConflictDetected = conflict;
    }

    /// <summary>
    /// Any token other than the two mobile strings, "+Stationary" included, yields NotAssigned.
    /// </summary>
    private Role ExtractRole(string response)
    {
        if (response == "+Mobile_Passive" || response == "+Mobile_Off")
        {
            return Role.Mobile_Off;
        }

        return Role.NotAssigned;
    }

    /// <summary>
    /// If the lookup throws, the IP string itself serves as the host name.
    /// </summary>
    private string GetHostname(string ip)
    {
        string result = ip;

        try
        {
            result = m_Platform.GetNameFromIp(ip);

            s_Logger.Trace($"BroadcastLogic.GetHostname: success, {ip}={result}");
        }
        catch (Exception ex)
        {
            s_Logger.Trace($"BroadcastLogic.GetHostname: failed for {ip}, error={ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Treats the first list entry as this node's own data. Returns null while the list is empty.
    /// </summary>
    private IJalvorioInternalData? GetOurInstance()
    {
        if (m_OtherNetmans.Collection.Count > 0)
        {
            return m_OtherNetmans.Collection[0];
        }

        return null;
    }

    /// <summary>
    /// An empty token throws. A token that cannot be parsed falls back to IPAddress.Any. The port
    /// is always 23232.
    /// </summary>
    private IPEndPoint GetProxy(string response)
    {
        IPAddress? proxyAddress = null;

        if (string.IsNullOrEmpty(response))
        {
            throw new ArgumentNullException("response", "BroadcastLogic.GetProxy: response proxy ip is null");
        }

        try
        {
            proxyAddress = IPAddress.Parse(response);
        }
        catch (Exception)
        {
            s_Logger.Error($"BroadcastLogic.GetProxy: Can't get IP address from response {response}");
        }

        if (proxyAddress == null)
        {
            proxyAddress = IPAddress.Any;
        }

        return new IPEndPoint(proxyAddress, 23232);
    }

    /// <summary>
    /// Fills in GUID and version from the request and finds the peer by GUID, falling back to
    /// address. It then updates or adds the entry as inactive with role Mobile_Off.
    /// </summary>
    private void HandleRequestFromPassiveJalvorio(ReceiveEventArgs e)
    {
        string guid = string.Empty;
        string version = "1.x";
        string ipAddress = e.SenderEndPoint.Address.ToString();

        s_Logger.Trace($">HandleRequestFromPassiveJalvorio: {e.Receive}");

        // Guid

        if (e.Receive.Contains(NewRequest))
        {
            string[] splitted = e.Receive.Split(' ');

            // Example: "AWN-REQUEST from Jalvorio.Net abc 2.4" splits into five tokens, so the
            // GUID is "abc" and the version is "2.4". With only four tokens, token 3 is the
            // version. Old-style requests keep "1.x" and an empty GUID.
            if (splitted.Length >= 5)
            {
                version = splitted[4];
                guid = splitted[3];
            }
            else if (splitted.Length >= 4)
            {
                version = splitted[3];

                // Old 2.3.1 don't know the GUID
            }
        }

        // Update list

        IJalvorioInternalData? jalvorio = null;

        // Matching by GUID first keeps one entry per peer even when its address changes.
        if (!string.IsNullOrEmpty(guid))
        {
            jalvorio = m_OtherNetmans.FindJalvorioByGuid(guid);
        }

        if (jalvorio == null)
        {
            jalvorio = m_OtherNetmans.FindJalvorioByAddress(ipAddress);
        }

        if (jalvorio != null)
        {
            bool updated = UpdateJalvorio(jalvorio, false, guid, Role.Mobile_Off, ipAddress, version);

            if (updated)
            {
                OnNetmansChanged();
            }
        }
        else
        {
            // AddOtherJalvorio has already raised NetmansChanged, so subscribers get the event
            // twice on this path.
            AddOtherJalvorio(false, guid, Role.Mobile_Off, ipAddress, version, false, string.Empty);
            OnNetmansChanged();
        }

        s_Logger.Trace($"<HandleRequestFromPassiveJalvorio: {e.Receive}");
    }

    /// <summary>
    /// Expects "AWN-JALVORIO V &lt;version&gt;" with optional tokens after it: a role ("+..."), a
    /// proxy ("P &lt;ip&gt;"), or a role followed by a proxy. A peer found by address is updated as
    /// active. Otherwise it is added as active with the proxy details.
    /// </summary>
    private void HandleResponseFromActiveJalvorio(string receive, IPEndPoint? sender)
    {
        bool updatePathNeeded = false;
        string? ip = sender?.Address.ToString();
        string[] splitted = receive.Split(' ');

        s_Logger.Trace($"HandleResponseFromActiveJalvorio: {receive} with {splitted.Length} parts from {sender}");

        if (ip != null && splitted.Length >=3 && splitted[0] == "AWN-JALVORIO")
        {
            Role role = Role.NotAssigned;
            IPEndPoint? proxyEndpoint = null;

            // Version
            if (splitted[1] == "V")
            {
                string version = splitted[2];

                // Role or proxy

                if (splitted.Length > 3)
                {
                    // Example: "AWN-JALVORIO V 1.0 +Mobile_Off" has four tokens and gives role
                    // Mobile_Off.
                    if (splitted[3][0] == '+') // Role
                    {
                        role = ExtractRole(splitted[3]);
                        updatePathNeeded = true;
                    }

                    if (splitted.Length == 5 && splitted[3][0] == 'P') // Proxy
                    {
                        role = Role.NotAssigned;
                        proxyEndpoint = GetProxy(splitted[4]);
                        updatePathNeeded = true;
                    }

                    if(splitted.Length > 5 && splitted[4][0] =='P') // Proxy with role
                    {
                        proxyEndpoint = GetProxy(splitted[5]);
                        updatePathNeeded = true;
                    }
                }
                else
                {
                    updatePathNeeded = true;
                }

                // A fourth token that is neither a role nor a five-token proxy form is rejected,
                // and the list is left unchanged.
                if (!updatePathNeeded)
                {
                    s_Logger.Warn("BroadcastLogic.HandleResponseFromActiveJalvorio: Response is not valid!");
                    return;
                }

                IJalvorioInternalData? nm = m_OtherNetmans.FindJalvorioByAddress(ip);
                bool isProxy = proxyEndpoint != null;
                string proxyIp = isProxy ? proxyEndpoint!.Address.ToString() : string.Empty;

                if (nm != null)
                {
                    UpdateJalvorio(nm, true, string.Empty, role, ip, version);
                    nm.ProxyIPAddresses = proxyIp;
                    nm.IsProxy = isProxy;
                }
                else
                {
                    AddOtherJalvorio(true, string.Empty, role, ip, version, isProxy, proxyIp);
                }
            }

            OnNetmansChanged();
        }
    }

    /// <summary>
    /// Returns true at the first active peer whose lowest address wins over ours according to
    /// INetworkInfo. An address that cannot be parsed throws to the caller.
    /// </summary>
    private bool HasJalvorioWithLowerIp(IEnumerable<IJalvorioInternalData> activeNetmans)
    {
        bool passive = false;

        foreach (IJalvorioInternalData nm in activeNetmans)
        {
            var lowest = IPAddress.Parse(nm.LowestIpAddress);

            if (m_NetworkInfo.WinsOverOwnIp(lowest))
            {
                s_Logger.Trace($"Found other network manager with lower IP-Address {nm.LowestIpAddress}");

                passive = true;

                break;
            }
        }

        return passive;
    }

    /// <summary>
    /// The node starts passive with both counters at zero. The wait timer is only created here;
    /// each broadcast starts it.
    /// </summary>
    private void Init()
    {
        BePassive = true;
        m_WaitCycleOnStart = 0;
        m_NoResponseCount = 0;
        m_WaitForResponseFromOtherJalvorioTimer = new SystemTimer(WaitInterval);
        m_WaitForResponseFromOtherJalvorioTimer.Elapsed += WaitForResponseTimerElapsed;
        m_WaitForResponseFromOtherJalvorioTimer.Stop();

        m_SendRequestForOtherJalvorioTimer = new SystemTimer(WaitInterval);
        m_SendRequestForOtherJalvorioTimer.Elapsed += SendRequestTimerElapsed;
        // The first broadcast goes out one WaitInterval after construction, not at once.
        m_SendRequestForOtherJalvorioTimer.Start();
    }

    /// <summary>
    /// True only for a licensed or live-stream node with role NotAssigned. Such a node never defers
    /// to lower IPs.
    /// </summary>
    private bool IsAlwaysActive()
    {
        bool alwaysActive = (m_LicenseInformation.IsLicensed || m_LicenseInformation.IsLiveStream)
                         && m_RuntimeSettings.Role == Role.NotAssigned;

        s_Logger.Trace($"{alwaysActive} (IsLicensed={m_LicenseInformation.IsLicensed}, IsInLiveStreamMode={m_LicenseInformation.IsLiveStream}, Role={m_RuntimeSettings.Role})");

        return alwaysActive;
    }

    private void NetworkAddressChanged(object? sender, EventArgs e)
    {
        s_Logger.Debug("BroadcastLogic.NetworkAddressChanged");

        UpdateOurIPs(true);

        OnNetmansChanged();
    }

    /// <summary>
    /// The handler is copied to a local first, so a concurrent unsubscribe cannot null it between
    /// the check and the call. Nothing is raised while disabled.
    /// </summary>
    private void OnNetmansChanged()
    {
        EventHandler? handler = NetmansChanged;

        if (handler != null && Enabled)
        {
            handler(this, EventArgs.Empty);
        }
    }

    private void OnStateChanged()
    {
        EventHandler? handler = StateChanged;

        if (handler != null && Enabled)
        {
            handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Marks every other peer inactive. After repeated silence, only peers that reply again count
    /// as active in the next evaluation.
    /// </summary>
    private void ResetActive()
    {
        foreach (IJalvorioInternalData nm in m_OtherNetmans.Collection)
        {
            if (nm.OurInstance == false && nm.IsActive)
            {
                nm.IsActive = false;

                s_Logger.Trace("BroadcastLogic.ResetActive of " + nm.HostName);
            }
        }
    }

    /// <summary>
    /// Each tick counts a new round, refreshes our own addresses, drops dead peers, arms the reply
    /// timeout and then broadcasts. The timeout is started before the send so a quick reply finds
    /// it running and can stop it. Exceptions are logged and never escape into the timer.
    /// </summary>
    private void SendRequestTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            if (Enabled)
            {
                using var guard = m_Guard.EnterScope();
                var waitCycle = Interlocked.Increment(ref m_WaitCycleOnStart);
                s_Logger.Trace($"BroadcastLogic.SendRequestTimerElapsed: Sending request in cycle {waitCycle} to detect other network manager(s)");

                UpdateOurIPs(false);

                CleanupNetmans();

                m_WaitForResponseFromOtherJalvorioTimer?.Start();

                m_Adapter.SendBroadcastRequest();

                // Example: ticks at 5, 10 and 15 seconds give cycles 1, 2 and 3. At cycle 3 the
                // interval becomes 15000 ms. Later resets to 2 raise the count back to 3 on the
                // next tick, and the interval check then stops a repeat.
                if (waitCycle > 2 && m_SendRequestForOtherJalvorioTimer != null && m_SendRequestForOtherJalvorioTimer.Interval < CheckIntervalStandard)
                {
                    m_SendRequestForOtherJalvorioTimer.Stop();
                    m_SendRequestForOtherJalvorioTimer.Interval = CheckIntervalStandard;
                    m_SendRequestForOtherJalvorioTimer.Start();
                    s_Logger.Trace($"BroadcastLogic.SendRequestTimerElapsed: using now {CheckIntervalStandard}");
                }
            }
            else
            {
                s_Logger.Trace($"BroadcastLogic.SendRequestTimerElapsed: Can't send request, enabled {Enabled}");
            }
        }
        catch (Exception ex)
        {
            s_Logger.Error($"BroadcastLogic.SendRequestTimerElapsed: {ex}");
        }
    }

    /// <summary>
    /// Only a real change updates the own entry's active flag and raises StateChanged.
    /// </summary>
    private void SetPassiveState(bool passive)
    {
        if (passive != BePassive)
        {
            s_Logger.Debug($"New state {(passive ? "-- passive --" : "++ active ++")}");
            IJalvorioInternalData? our = GetOurInstance();

            if (our != null)
            {
                CleanupNetmans();
                // The own entry mirrors the new state, so UpdateOurIPs and peers see the same
                // active flag.
                our.IsActive = !passive;
            }

            BePassive = passive;

            OnStateChanged();
        }
        else
        {
            s_Logger.Trace($"No change, passive={passive}, BePassive={BePassive}");
        }
    }

    /// <summary>
    /// Returns true only when the GUID was set or changed, or when UpdateInfo reports a change; a
    /// version change alone does not count. The role is overwritten only for active peers or roles
    /// ordered below Mobile_Off, so a passive request never replaces a role learned from a reply.
    /// </summary>
    private bool UpdateJalvorio(IJalvorioInternalData jalvorio, bool active, string guid, Role role, string ip, string version)
    {
        var updated = false;

        s_Logger.Trace($"{role} {ip} active {active}");

        jalvorio.Version = version;

        // Guid: Update if not set before or has changed
        if (!string.IsNullOrEmpty(guid))
        {
            if (!string.IsNullOrEmpty(jalvorio.Guid))
            {
                if (jalvorio.Guid != guid)
                {
                    s_Logger.Info($"BroadcastLogic.UpdateJalvorio: Guid changed for jalvorio {jalvorio.HostName}, existing {jalvorio.Guid}, new {guid}");
                    jalvorio.Guid = guid;
                    updated = true;
                }
            }
            else
            {
                jalvorio.Guid = guid;
                updated = true;
            }
        }

        // Only set role when active, as passive will not have sent the role
        if (active || role < Role.Mobile_Off)
        {
            jalvorio.Role = role;
        }

        // Endpoints including active
        updated |= jalvorio.UpdateInfo(ip, active);

        s_Logger.Trace("Other Jalvorio {role} {ip} updated {updated}", role, ip, updated);

        return updated;
    }

    /// <summary>
    /// The log flag raises address logging to Info when the call comes from an address change. Each
    /// address is handled in its own try, so one failure does not skip the rest.
    /// </summary>
    private void UpdateOurIPs(bool log)
    {
        IJalvorioInternalData? ours = GetOurInstance();

        if (ours != null)
        {
            foreach (IPAddress address in m_NetworkInfo.NetworkAddresses)
            {
                try
                {
                    if (log)
                    {
                        s_Logger.Info($"BroadcastLogic.UpdateOurIPs: {address}");
                    }
                    else
                    {
                        s_Logger.Trace($"BroadcastLogic.UpdateOurIPs: {address}");
                    }

                    // Our entry is stored active exactly when we are not passive.
                    ours.UpdateInfo(address.ToString(), !BePassive);
                }
                catch (Exception ex)
                {
                    s_Logger.Warn($"BroadcastLogic.UpdateOurIPs: Failed to update our IPs! {ex}");
                }
            }
        }
        else
        {
            s_Logger.Warn("BroadcastLogic.UpdateOurIPs: Our instance is not (yet) assigned!");
        }
    }

    /// <summary>
    /// The formatted reply is also kept in m_Response, but only the returned string is sent.
    /// </summary>
    private string UpdateResponse()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        AssemblyName assemblyName = assembly.GetName();

        m_Response = string.Format(MilanixResponse, assemblyName.Version, EncodeRole());

        return m_Response;
    }

    /// <summary>
    /// Runs when no reply came within WaitInterval of a broadcast. The first silence changes
    /// nothing unless the node is always active. From the second silence on, peers are reset and
    /// the list is evaluated, but only while passive or in conflict. An active node without a
    /// conflict keeps its state.
    /// </summary>
    private void WaitForResponseTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // The timer is stopped first, so it fires once per broadcast and the send timer re-arms
        // it.
        m_WaitForResponseFromOtherJalvorioTimer?.Stop();
        using var guard = m_Guard.EnterScope();
        var waitCycle = Interlocked.Read(ref m_WaitCycleOnStart);
        long noResponse = Interlocked.Increment(ref m_NoResponseCount);

        s_Logger.Trace($"BroadcastLogic.WaitForResponseTimerElapsed, no response ({noResponse}) in cycle {waitCycle}");

        if (waitCycle > 1 || IsAlwaysActive())
        {
            if (waitCycle > 1)
            {
                s_Logger.Trace($"BroadcastLogic.WaitForResponseTimerElapsed: No other network manager has responded within {m_WaitForResponseFromOtherJalvorioTimer?.Interval} ms");
            }
            Interlocked.Exchange(ref m_WaitCycleOnStart, 2);
            if (noResponse > 1 || IsAlwaysActive())
            {
                // Holding the counter at 2 keeps later timeouts above 1 without letting it grow.
                Interlocked.Exchange(ref m_NoResponseCount, 2);

                if (BePassive || ConflictDetected)
                {
                    // Example: an always-active node times out in cycle 1 with a count of 1. It
                    // evaluates without resetting peers, so active peers already seen still count.
                    if (noResponse > 1)
                    {
                        ResetActive();
                    }

                    EvaluateNetworkManagerList();
                }
            }
        }
    }

    #endregion
}

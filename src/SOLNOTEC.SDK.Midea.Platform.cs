/*
 * Runs the local side of a networked air-conditioner link and the driver pieces around it.
 * DeviceSession sends request packets over TCP and waits for a matching reply, with retries. For
 * protocol version 3 it first exchanges a token for a session key and encrypts each packet with a
 * sequence number. A background receive callback reassembles packets into a queue, and the request
 * thread waits on that queue under a shared monitor. Separate helpers provide a blocking WebSocket
 * client, raw WebSocket frame building and parsing, battery properties and low-battery events, and
 * sensor threshold events, all timed against a monotonic millisecond clock.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.SDK;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

/// <summary>
/// Holds one device connection; transcLock serialises whole request/response exchanges, while
/// btRxLock guards the receive buffer, the packet queue and the sequence counter shared with the
/// socket's receive callback.
/// </summary>
internal sealed class DeviceSession : IDisposable
{
    private string mTcpIP;
    /// <summary>
    /// Default TCP port; SetPort and Reconfigure replace it.
    /// </summary>
    private int mTcpPort = 6444;
    long mDeviceId;
    /// <summary>
    /// Version 3 turns on token exchange and per-packet encryption; any other value sends packets
    /// unencrypted.
    /// </summary>
    private int mVersion = 2;
    /// <summary>
    /// Token and key are supplied through Authenticate and are needed before a version 3 connection
    /// is attempted.
    /// </summary>
    private byte[] mToken;
    private byte[] mKey;
    /// <summary>
    /// Set only when the device answered the token exchange with a reply that was not accepted;
    /// Authenticate uses it to tell rejection apart from network failure.
    /// </summary>
    private bool mHasError;
    private SOLNOTECTcp vClient;

    private readonly object btRxLock = new object();
    private readonly object transcLock = new object();
    /// <summary>
    /// Raw received bytes not yet split into packets; complete packets move to btPackets for
    /// Receive to take.
    /// </summary>
    private readonly List<byte> btBuffer = new List<byte>();
    private readonly Queue<byte[]> btPackets = new Queue<byte[]>();

    private int vSequence = 0;
    /// <summary>
    /// Session key derived by ExchangeToken; null means a version 3 link must renegotiate before
    /// sending.
    /// </summary>
    private byte[] key;

    /// <summary>
    /// Volatile so a Dispose on another thread is seen by a request loop already running.
    /// </summary>
    private volatile bool mDisposed;

    public Action<string> onConsole;
    public Action<string, Exception> onException;

    public string GetHost()
    {
        return this.mTcpIP;
    }

    public void SetHost(
        string tTcpIP)
    {
        this.mTcpIP = tTcpIP;
    }

    public int GetPort()
    {
        return this.mTcpPort;
    }

    public void SetPort(
        int tTcpPort)
    {
        this.mTcpPort = tTcpPort;
    }

    public long GetDeviceId()
    {
        return this.mDeviceId;
    }

    public void SetDeviceId(
        long tDeviceId)
    {
        this.mDeviceId = tDeviceId;
    }

    public int GetProtocolVersion()
    {
        return this.mVersion;
    }

    public void SetProtocolVersion(
        int tVersion)
    {
        this.mVersion = tVersion;
    }

    public byte[] GetToken()
    {
        return this.mToken;
    }

    public void SetToken(
        byte[] tToken)
    {
        this.mToken = tToken;
    }

    public byte[] GetKey()
    {
        return this.mKey;
    }

    public void SetKey(
        byte[] tKey)
    {
        this.mKey = tKey;
    }

    public Boolean IsAuthFailed()
    {
        return this.mHasError;
    }

    private void SetAuthFailed(
        Boolean tHasError)
    {
        this.mHasError = tHasError;
    }

    /// <summary>
    /// Returns the reply body for which expected returns true, or null after retry attempts fail;
    /// the lock stops two callers from reading each other's replies from the shared queue.
    /// </summary>
    public byte[] SendRequest(byte[] bytes, System.Func<byte[], Boolean> expected, Int32 retry)
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp.Transc", this.GetDeviceId(), SOLNOTEC.Support.SOLNOTECCopy.ToHex(bytes, false, string.Empty)));
        lock (this.transcLock)
        {
            return this.SendRequestLocked(bytes, expected, retry);
        }
    }

    private byte[] SendRequestLocked(byte[] bytes, System.Func<byte[], Boolean> expected, Int32 retry)
    {
        this.onConsole?.Invoke(String.Format("[{0}] .transcLock", this.GetDeviceId()));

        Byte[] rs;

        // Each pass is a full attempt; a failed send or a timeout disconnects so the next pass
        // builds a fresh connection, but a failed Connect ends the whole request at once rather
        // than retrying.
        for (Int32 i = 0; i < retry; i++)
        {
            if (this.mDisposed || !this.Connect())
            {
                return null;
            }

            // Replies left over from an earlier attempt are dropped so they cannot be taken as the
            // answer to this request.
            lock (this.btRxLock)
            {
                this.btPackets.Clear();
            }

            Byte[] updatedBytes = SOLNOTEC.Devices.MideaProtocol.packet(this.GetDeviceId(), bytes);

            // Snapshot of the session key, so a disconnect callback clearing this.key mid-attempt
            // cannot change the key used to encrypt and decrypt this exchange.
            Byte[] localKeyCopy = this.key;
            if (this.GetProtocolVersion() == 3)
            {
                if (localKeyCopy == null)
                {
                    this.Disconnect();
                    continue;
                }

                updatedBytes = SOLNOTEC.Devices.MideaProtocol.v3(this.NextSequence(), updatedBytes, localKeyCopy);
            }

            var socket = this.vClient;
            if (socket == null || !socket.TxSend(updatedBytes))
            {
                this.Disconnect();
                continue;
            }

            // Keeps taking packets until none arrives before one fixed 2-second deadline;
            // unrelated or unparsable packets are skipped, and they do not extend the wait.
            for (
                DateTime timeout = DateTime.UtcNow.AddMilliseconds(2000);
                (rs = this.Receive(timeout)) != null;)
            {
                Byte[] body;
                try
                {
                    body = SOLNOTEC.Devices.MideaProtocol.body(
                        SOLNOTEC.Devices.MideaProtocol.unpacket(this.Unwrap(rs, localKeyCopy)),
                        SOLNOTEC.Devices.MideaProtocol.cApplianceAC
                    );
                }
                catch (Exception e)
                {
                    this.onConsole?.Invoke(String.Format("[{0}] .transcLock dispatch FAIL {1}", this.GetDeviceId(), e.Message));
                    continue;
                }
                if (body != null)
                {
                    this.onConsole?.Invoke(String.Format("[{0}] .transcLock dispatch SUCCESS {1}", this.GetDeviceId(), SOLNOTEC.Support.SOLNOTECCopy.ToHex(body, false, string.Empty)));
                    if (expected(body))
                    {
                        return body;
                    }
                }
            }

            // No matching reply before the deadline, so the link is torn down and the next attempt
            // reconnects.
            this.Disconnect();
        }

        return null;
    }

    /// <summary>
    /// Strips the version 3 encryption layer with the key snapshot taken for this attempt; other
    /// versions pass the bytes through.
    /// </summary>
    private byte[] Unwrap(byte[] rs, byte[] localKeyCopy)
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp.unv3 size : {1}", this.GetDeviceId(), rs.Length));

        if (this.GetProtocolVersion() == 3)
        {
            return SOLNOTEC.Devices.MideaProtocol.unv3(rs, localKeyCopy, out _);
        }
        else
        {
            return rs;
        }
    }

    /// <summary>
    /// Wraps the sequence to 0..4095 while the counter keeps growing, for example a counter of 4097
    /// gives 1; the mask still yields that range after the counter overflows to negative values.
    /// </summary>
    private Int32 NextSequence()
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp..tcpSequence", this.GetDeviceId()));
        lock (this.btRxLock)
        {
            return this.vSequence++ & 4095;
        }
    }

    /// <summary>
    /// Blocks until a packet is queued or the deadline passes, returning null on timeout.
    /// </summary>
    private byte[] Receive(DateTime timeout)
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp..receive", this.GetDeviceId()));

        byte[] rs;
        lock (this.btRxLock)
        {
            while (this.btPackets.Count == 0)
            {
                // The remaining time is recomputed on each loop because PulseAll from OnReceived
                // can wake this thread before any packet is queued.
                Int32 millisecondsTimeout = (Int32)(timeout - DateTime.UtcNow).TotalMilliseconds;
                if (millisecondsTimeout <= 0)
                {
                    return null;
                }

                Monitor.Wait(this.btRxLock, millisecondsTimeout);
            }

            rs = this.btPackets.Dequeue();
        }

        return rs;
    }

    /// <summary>
    /// Called from the socket's receive path; appends bytes and moves every complete packet into
    /// the queue.
    /// </summary>
    private void OnReceived(byte[] bytes)
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp..msg", this.GetDeviceId(), bytes?.Length));

        if (bytes == null)
        {
            return;
        }

        lock (this.btRxLock)
        {
            this.btBuffer.AddRange(bytes);
            while (true)
            {
                // The result is read as a packet length when positive, "need more bytes" when
                // zero, and "not a valid start" when negative.
                Int32 length = SOLNOTEC.Devices.MideaProtocol.complete(this.btBuffer);
                if (length < 0)
                {
                    // Scanning from index 1 always drops at least one byte, so the loop cannot
                    // spin on the same bad start; it stops at the next byte pair 90,90 or 131,112.
                    Int32 start = 1;
                    while (
                        start < this.btBuffer.Count - 1 &&
                        ((this.btBuffer[start] != 90 || this.btBuffer[start + 1] != 90) &&
                            (this.btBuffer[start] != 131 || this.btBuffer[start + 1] != 112)))
                    {
                        start++;
                    }

                    // With no pair found, the scan stops at the last byte and everything before it
                    // is dropped, keeping that byte in case it begins a pair completed by later
                    // data.
                    this.btBuffer.RemoveRange(0, Math.Min(start, this.btBuffer.Count));
                    if (this.btBuffer.Count >= 2)
                    {
                        continue;
                    }

                    break;
                }
                else if (length == 0)
                {
                    break;
                }

                this.btPackets.Enqueue(this.btBuffer.GetRange(0, length).ToArray());
                this.btBuffer.RemoveRange(0, length);
            }

            // Wakes any Receive waiting on the same monitor, even when no packet was completed;
            // Receive then checks the queue again.
            Monitor.PulseAll(this.btRxLock);
        }
    }

    /// <summary>
    /// Reuses a live socket when no key is needed or one is already held; otherwise it tears down
    /// and builds a new socket, returning true only when the link (and for version 3 the key
    /// exchange) succeeds.
    /// </summary>
    private bool Connect()
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp..connect {1} {2} {3}", this.GetDeviceId(), GetHost(), GetPort(), GetProtocolVersion()));

        if (this.mDisposed)
        {
            return false;
        }

        var socket = this.vClient;
        if (socket != null && socket.isConnected)
        {
            if (this.GetProtocolVersion() != 3 || this.key != null)
            {
                return true;
            }
        }

        this.Disconnect();

        if (this.GetProtocolVersion() == 3)
        {
            // A version 3 connection cannot negotiate without both the token and the stored key,
            // so no socket is opened.
            if (this.GetToken() == null || this.GetKey() == null)
            {
                return false;
            }
        }

        var nSocket = new SOLNOTECTcp();
        // Reconnection is left to SendRequest's retry loop so a silent reconnect cannot leave a
        // version 3 link without a fresh session key.
        nSocket.autoReconnect = false;
        nSocket.connectTimeout = 5;
        nSocket.traceRx = false;
        nSocket.onConsole = this.onConsole;
        nSocket.onException = this.onException;
        nSocket.onRx = this.OnReceived;
        nSocket.onDisconnected = this.OnClientDisconnected;

        // Buffers are cleared before the new socket is published so bytes from the previous link
        // are never parsed as replies on this one.
        lock (this.btRxLock)
        {
            this.btBuffer.Clear();
            this.btPackets.Clear();
        }

        this.vClient = nSocket;

        if (!nSocket.Link(this.GetHost(), this.GetPort(), true)) 
        {
            this.Disconnect();
            return false;
        }

        return this.GetProtocolVersion() == 3 ? this.ExchangeToken() : true;
    }

    /// <summary>
    /// Up to three tries: send the token wrapped without a key, wait 2 seconds for a reply, check
    /// that the reply unwraps as version 1, then derive the session key from it and the stored key.
    /// </summary>
    private bool ExchangeToken()
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp..tokenV3", this.GetDeviceId()));

        for (Int32 i = 0; i < 3; i++)
        {
            lock (this.btRxLock)
            {
                this.btPackets.Clear();
            }

            var socket = this.vClient;
            if (socket == null || !socket.TxSend(SOLNOTEC.Devices.MideaProtocol.v3(this.NextSequence(), this.GetToken(), null)))
            {
                break;
            }

            Byte[] reply = this.Receive(DateTime.UtcNow.AddMilliseconds(2000));
            // A missing reply moves on to the next try, while a reply that cannot be used marks
            // authentication failed and stops at once.
            if (reply != null)
            {
                Int32 version;

                try
                {
                    reply = SOLNOTEC.Devices.MideaProtocol.unv3(reply, null, out version);
                }
                catch (Exception ex)
                {
                    this.onConsole?.Invoke(String.Format("[{0}] MideaTcp.v3 parse FAIL {1}", this.GetDeviceId(), ex.Message));
                    version = -1;
                    reply = null;
                }
                if (version != 1)
                {
                    this.SetAuthFailed(true);
                    break;
                }

                Byte[] sessionKey = SOLNOTEC.Devices.MideaProtocol.localKey(reply, this.GetKey());
                if (sessionKey == null)
                {
                    this.SetAuthFailed(true);
                    break;
                }
                this.SetAuthFailed(false);

                this.key = sessionKey;
                // Pause after a successful key exchange before the first request is sent on the
                // new session.
                Thread.Sleep(1000);

                return true;
            }
        }

        // All tries timed out or the send failed, so the half-open link is dropped.
        this.Disconnect();
        return false;
    }

    /// <summary>
    /// Returns true when connected, false when the device rejected the credentials, and null for
    /// other failures such as no response or a missing token or key.
    /// </summary>
    public Boolean? Authenticate(Byte[] token, Byte[] key)
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp..readProps", this.GetDeviceId()));
        lock (this.transcLock)
        {
            return this.AuthenticateLocked(token, key);
        }
    }

    private Boolean? AuthenticateLocked(Byte[] token, Byte[] key)
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp.readPropsLock", this.GetDeviceId()));

        // Any current session is dropped first so the new token and key are used for a fresh
        // exchange.
        this.Disconnect();

        this.SetToken(token);
        this.SetKey(key);
        this.SetAuthFailed(false);
        if (this.Connect())
        {
            return true;
        }

        if (this.IsAuthFailed())
        {
            return false;
        }


        return null;
    }

    /// <summary>
    /// Runs under transcLock so a request already in progress finishes on the old address before
    /// the link is closed and the address changes.
    /// </summary>
    public void Reconfigure(String tTcpIP, Int32 tTcpPort)
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp..load", this.GetDeviceId(), tTcpIP, tTcpPort));
        lock (this.transcLock)
        {
            this.Disconnect();
            this.SetHost(tTcpIP);
            this.SetPort(tTcpPort);
        }
    }

    /// <summary>
    /// The current socket receives the new logger at once; a socket built later copies onConsole in
    /// Connect.
    /// </summary>
    public void SetConsole(Action<String> action)
    {
        if (action != null)
            action($"[{this.GetDeviceId()}] MideaTcp..onConsole");

        this.onConsole = action;

        var socket = this.vClient;
        if (socket != null)
            socket.onConsole = action;

    }

    /// <summary>
    /// Fields are cleared before the old socket is disposed, and its callbacks are detached so late
    /// data cannot refill buffers that belong to a newer connection.
    /// </summary>
    public void Disconnect()
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp..disconnect", this.GetDeviceId()));

        var client = this.vClient;
        this.vClient = null;
        // Clearing the key forces a new token exchange on the next version 3 connect.
        this.key = null;

        if (client == null)
        {
            return;
        }

        client.onRx = null;
        client.onDisconnected = null;
        try
        {
            client.Dispose();
        }
        catch ( Exception ex ) 
        {
            this.onException?.Invoke($"[{this.GetDeviceId()}] MideaTcp..disconnect", ex);
        }
    }

    /// <summary>
    /// Marks the session disposed before disconnecting, so later Connect calls and request loops
    /// stop instead of reopening the link.
    /// </summary>
    public void Dispose()
    {
        this.onConsole?.Invoke(String.Format("[{0}] MideaTcp.Dispose", this.GetDeviceId()));
        this.mDisposed = true;
        this.Disconnect();
    }

    /// <summary>
    /// Only the key is cleared; the next Connect sees the dead socket and rebuilds it.
    /// </summary>
    private void OnClientDisconnected()
    {
        this.key = null;
    }
}

/// <summary>
/// Wraps ClientWebSocket with blocking calls, each bounded by a timeout linked to the caller's
/// token, and records when data last arrived.
/// </summary>
internal sealed class WebSocketTransport : TransportBase, IDisposable
{
    /// <summary>
    /// The logger is fetched through a function on each use, so a logger the owner swaps in later
    /// takes effect here without re-creating the transport.
    /// </summary>
    private readonly Func<Action<string>> onConsole;
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly byte[] chunk = new byte[8192];
    /// <summary>
    /// Monotonic milliseconds of the last received chunk, read and written with Interlocked so
    /// another thread can watch for idle links.
    /// </summary>
    private long lastRxElapsedMs = MonotonicClock.NowMs();

    public WebSocketTransport(Func<Action<string>> onConsole)
    {
        this.onConsole = onConsole;
    }

    private Action<string> OnConsole()
    {
        return onConsole?.Invoke();
    }

    public bool isConnected => this.socket.State == WebSocketState.Open;
    public string wsState => this.socket.State.ToString();
    public long lastRxTime => Interlocked.Read(ref this.lastRxElapsedMs);

    public void SetIdleTimeout(Int32 tIdleTimeout)
    {
    }

    /// <summary>
    /// Headers and the subprotocol must be set before ConnectAsync; the linked source cancels after
    /// tConnectTimeout seconds or when the caller's token fires, whichever comes first.
    /// </summary>
    public void Connect(
        Uri uri,
        Dictionary<string, string> headers,
        string subprotocol,
        Int32 tConnectTimeout,
        CancellationToken cancellationToken)
    {
        this.OnConsole()?.Invoke($"[SOLNOTECRfWs.connect] begin Uri={uri} Sub={subprotocol}");

        foreach (KeyValuePair<string, string> header in headers)
        {
            this.socket.Options.SetRequestHeader(header.Key, header.Value);
        }

        if (!string.IsNullOrEmpty(subprotocol))
        {
            this.socket.Options.AddSubProtocol(subprotocol);
        }

        using (CancellationTokenSource joined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            joined.CancelAfter(TimeSpan.FromSeconds(tConnectTimeout));
            this.socket.ConnectAsync(uri, joined.Token).GetAwaiter().GetResult();
        }
    }

    public void SendText(byte[] bytes, Int32 tSendTimeout, CancellationToken cancellationToken)
    {
        this.OnConsole()?.Invoke($"[SOLNOTECRfWs.sendText] bytes={bytes.Length}");
       
        using (CancellationTokenSource joined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            joined.CancelAfter(TimeSpan.FromSeconds(tSendTimeout));
            this.socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, joined.Token).GetAwaiter().GetResult();
        }
    }

    public void SendBinary(byte[] bytes, Int32 tSendTimeout, CancellationToken cancellationToken)
    {
        this.OnConsole()?.Invoke($"[SOLNOTECRfWs.sendBinary] bytes={bytes.Length}");

        using (CancellationTokenSource joined = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            joined.CancelAfter(TimeSpan.FromSeconds(tSendTimeout));
            this.socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, joined.Token).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Reads 8 KB chunks into payload until the message ends; returns false with the close status
    /// and description when a close frame arrives, and does not report whether the message was text
    /// or binary.
    /// </summary>
    public bool ReceiveMessage(MemoryStream payload, CancellationToken cancellationToken, out string closeReason)
    {
        this.OnConsole()?.Invoke($"[SOLNOTECRfWs.receiveMessage]");
        closeReason = null;

        WebSocketReceiveResult r;
        do
        {
            r = this.socket.ReceiveAsync(new ArraySegment<byte>(this.chunk), cancellationToken).GetAwaiter().GetResult();

            Interlocked.Exchange(ref this.lastRxElapsedMs, MonotonicClock.NowMs());

            if (r.MessageType == WebSocketMessageType.Close)
            {
                closeReason = $"{r.CloseStatus} {r.CloseStatusDescription}";
                return false;
            }
            payload.Write(this.chunk, 0, r.Count);
        }
        while (!r.EndOfMessage);

        return true;
    }

    /// <summary>
    /// Sends a close frame only in Open or CloseReceived, waits at most 2 seconds, does not wait
    /// for the peer's reply, and ignores any error.
    /// </summary>
    public void Close()
    {
        this.OnConsole()?.Invoke($"[SOLNOTECRfWs.close] state={this.socket.State}");
        try
        {
            if (this.socket.State != WebSocketState.Open &&
                this.socket.State != WebSocketState.CloseReceived)
            {
                return;
            }

            CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                this.socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, String.Empty, timeout.Token)
                    .GetAwaiter()
                    .GetResult();
            }
            finally
            {
                timeout.Dispose();
            }
        }
        catch
        {
        }
    }

    public void Abort()
    {
        this.OnConsole()?.Invoke($"[SOLNOTECRfWs.close] abort");
        try
        {
            this.socket.Abort();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        this.OnConsole()?.Invoke($"[SOLNOTECRfWs.Dispose]");
        try
        {
            this.socket.Dispose();
        }
        catch
        {
        }
    }
}
/// <summary>
/// Exposes a source device's battery level as owner properties and an optional low-battery change
/// event; the level is clamped to 0..100 and counted as low at 15 or below.
/// </summary>
internal sealed class BatteryStatusReporter
{
    private Action<string> debug;

    public Action<string, Exception> onException;

    private readonly SOLNOTEC.SDK.ICPLLCOwner mOwner;
    private readonly SOLNOTEC.BaseClass.SOLNOTECRelayDevice mSource;
    private SOLNOTEC.SDK.SOLNOTECChangeEvent cevLowBattery;

    public BatteryStatusReporter(SOLNOTEC.SDK.ICPLLCOwner tOwner, SOLNOTEC.BaseClass.SOLNOTECRelayDevice tSource)
    {
        this.mOwner = tOwner;
        this.mSource = tSource;
    }

    /// <summary>
    /// Returns null only when the owner exists and is not in testing mode; with no owner the debug
    /// logger is still returned.
    /// </summary>
    public Action<string> GetConsole()
    {
        if (!this.mOwner?.isTesting == true)
        {
            return null;
        }

        return this.debug;
    }

    public void SetConsole(Action<string> tMsg) 
    {
        this.debug = tMsg;
    }

    private bool HasBattery()
    {
        return this.mSource?.hasBatteryLevel == true;
    }

    /// <summary>
    /// Clamps the reported level, so 130 becomes 100 and -5 becomes 0.
    /// </summary>
    private Int64 BatteryPercent()
    {
        return Math.Max(0, Math.Min(100, this.mSource.batteryLevel));
    }

    /// <summary>
    /// Returns a suffix for a status line, for example ", Battery: 87%" or ", Battery: unknown", or
    /// null when the device has no battery level.
    /// </summary>
    public string BuildBatteryStatus()
    {
        this.GetConsole()?.Invoke($"[RadioRfHelpers..has/Battery] radio.name={this.mSource?.Name} hasBatteryLevel={HasBattery()}");

        if (!HasBattery())
        {
            return null;
        }

        return ", Battery: " + (this.mSource.batteryLevelReported
            ? string.Format("{0}%", BatteryPercent())
            : "unknown");
    }

    public void RegisterProperties()
    {
        this.GetConsole()?.Invoke($"[RadioRfHelpers.add/Property] radio.name={this.mSource?.Name} hasBatteryLevel={HasBattery()}");

        if (!HasBattery())
        {
            return;
        }

        // Properties are added only when missing, so repeated calls keep the existing objects and
        // their values.
        try
        {
            if (!this.mOwner.Properties.ContainsKey("BatteryLevel"))
            {
                this.mOwner.Properties["BatteryLevel"] =
                    new SOLNOTEC.SDK.SOLNOTECProperty<Int64>(this.mOwner, "BatteryLevel", null, null, null, null, true, false, false, null, null, null, null, "Battery Level")
                    {
                        Value = this.BatteryPercent()
                    };
            }

            if (!this.mOwner.Properties.ContainsKey("BatteryLow"))
            {
                this.mOwner.Properties["BatteryLow"] =
                    new SOLNOTEC.SDK.SOLNOTECProperty<Boolean>(this.mOwner, "BatteryLow", null, null, null, null, true, false, false, null, null, null, null, "Battery Low")
                    {
                        Value = this.BatteryLow()
                    };
            }
        }
        catch (Exception ex)
        {
            this.onException?.Invoke("RadioRf(" + this.mSource?.Name + ") BatteryLevel property add failed", ex);
        }
    }

    /// <summary>
    /// Always removes both the event and any entry left under the property name, then recreates the
    /// event only when the device has a battery and tRegistered is true, so a repeated call never
    /// leaves two events.
    /// </summary>
    public void ConfigureChangeEvent(Boolean tRegistered)
    {
        this.GetConsole()?.Invoke($"[RadioRfHelpers.change/Event] radio.name={this.mSource?.Name} hasBatteryLevel={HasBattery()} registered={tRegistered}");
        try
        {
            SOLNOTEC.SDK.SOLNOTECEvent.Remove(this.mOwner, "BatteryLowEvent");
            SOLNOTEC.SDK.SOLNOTECEvent.Remove(this.mOwner, "BatteryLow");

            this.cevLowBattery = null;

            if (!HasBattery() || !tRegistered)
            {
                return;
            }

            this.cevLowBattery = new SOLNOTEC.SDK.SOLNOTECChangeEvent(this.mOwner, "BatteryLowEvent", "Battery low", "BatteryLow", "Battery low");
            this.cevLowBattery.onConsole = this.debug;
            this.cevLowBattery.onException = this.onException;

        }
        catch (Exception ex)
        {
            this.onException?.Invoke("RadioRf(" + this.mSource?.Name + ") BatteryLevel cleanup failed", ex);
        }
    }

    private Boolean BatteryLow()
    {
        return this.mSource.batteryLevelReported && this.BatteryPercent() <= 15;
    }

    /// <summary>
    /// Does nothing until a level has been reported, so the properties keep their initial values;
    /// tUpdate decides whether the change event is also fed.
    /// </summary>
    public void UpdateProperties(Boolean tUpdate)
    {
        this.GetConsole()?.Invoke($"[RadioRfHelpers.update/Property] radio.name={this.mSource?.Name} hasBatteryLevel={HasBattery()} reportedBatteryLevel={(this.mSource?.batteryLevelReported) + "" + this.mSource?.batteryLevel + " update=" + tUpdate}");

        if (!HasBattery() || !this.mSource.batteryLevelReported)
        {
            return;
        }

        try
        {
            this.UpdateProperty("BatteryLevel", this.BatteryPercent());
            this.UpdateProperty("BatteryLow", this.BatteryLow());

            if (tUpdate) 
            {
                this.cevLowBattery?.Update(BatteryLow());
            }
        }
        catch (Exception ex)
        {
            this.onException?.Invoke("RadioRf(" + this.mSource?.Name + ") BatteryLevel update failed", ex);
        }
    }

    /// <summary>
    /// The cast needs the stored property to have type T, which holds for the Int64 level and
    /// Boolean flag created in RegisterProperties; the value is written only when it differs.
    /// </summary>
    private void UpdateProperty<T>(string tName, T tValue)
    {
        this.GetConsole()?.Invoke($"[RadioRfHelpers..update/Property] radio.name={this.mSource?.Name} name={tName} value={tValue}");

        if (!this.mOwner.Properties.ContainsKey(tName))
        {
            return;
        }
        SOLNOTEC.SDK.SOLNOTECProperty<T> property = (SOLNOTEC.SDK.SOLNOTECProperty<T>)this.mOwner.Properties[tName];
        if (!EqualityComparer<T>.Default.Equals(property.Value, tValue))
        {
            property.Value = tValue;
        }
    }
}
/// <summary>
/// Milliseconds since this type was first used, measured by a stopwatch so changes to the wall
/// clock do not affect it.
/// </summary>
internal static class MonotonicClock
{
    private static readonly Stopwatch stopWatch = Stopwatch.StartNew();

    public static long NowMs()
    {
        return stopWatch.ElapsedMilliseconds;
    }
}
internal partial class SensorBinding
{
    public string key;
    public string title;
    public string unit;
    /// <summary>
    /// When true, the threshold event fires for readings below lastValue instead of above it.
    /// </summary>
    public bool invertThreshold;
    public Func<bool> isEnabled;
    public Func<bool> isVisible;
    public Func<double> readValue;
    public string eventKey;
    public string eventTitle;
    public string resetEventKey;
    public string eventDescription;
    /// <summary>
    /// Threshold loaded from stored configuration by ReloadValues; null when the binding is
    /// disabled.
    /// </summary>
    public double? lastValue;
    public SOLNOTECChangeEvent changeEvent;
    /// <summary>
    /// Parses with invariant culture after trimming, so " 12.5 " gives 12.5 and "1e3" gives 1000,
    /// while "1,5" and blank input give null.
    /// </summary>
    public static double? ParseDouble(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        double d;
        return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null;
    }
    public static void RegisterStrings(SOLNOTEC.SDK.ICPLLCOwner owner, IEnumerable<SensorBinding> routes, Action<string> onConsole)
    {
        if (onConsole != null)
            onConsole("[SensorBinding.register]");
        // The filter delegate is created on first use and cached in a static field for later
        // calls.
        foreach (SensorBinding rt in routes.Where(BindingFilters.RegisterFilter ?? (BindingFilters.RegisterFilter = BindingFilters.Instance.SelectForRegister)))
        {
            owner.methods.addString(rt.key, rt.title, rt.unit, string.Empty, false, false);
        }
    }
    /// <summary>
    /// Refreshes each threshold from its stored string and resets its change event so the next
    /// update is judged afresh.
    /// </summary>
    public static void ReloadValues(SOLNOTEC.SDK.ICPLLCOwner owner, IEnumerable<SensorBinding> routes, Action<string> onConsole)
    {
        if (onConsole != null)
            onConsole("[SensorBinding.load]");
        foreach (SensorBinding rt in routes)
        {
            rt.lastValue = rt.isEnabled()
                ? ParseDouble(owner.methods.getString(rt.key))
                : null;
            rt.changeEvent?.Reset();
        }
    }
    /// <summary>
    /// Removes both the event key and its reset key for every binding and drops the event
    /// reference, so CreateChangeEvents can register them again.
    /// </summary>
    public static void RemoveEvents(SOLNOTEC.SDK.ICPLLCOwner owner, IEnumerable<SensorBinding> routes, Action<string> onConsole)
    {
        if (onConsole != null)
            onConsole("[SensorBinding.unload]");
        foreach (SensorBinding rt in routes)
        {
            SOLNOTECEvent.Remove(owner, rt.eventKey);
            SOLNOTECEvent.Remove(owner, rt.resetEventKey);
            rt.changeEvent = null;
        }
    }
    /// <summary>
    /// The reg callback builds each event from its key, title, reset key and description, and the
    /// result is kept on the binding for UpdateThresholdEvents.
    /// </summary>
    public static void CreateChangeEvents(IEnumerable<SensorBinding> routes, Func<string, string, string, string, SOLNOTECChangeEvent> reg, Action<string> onConsole)
    {
        if (onConsole != null)
            onConsole("[SensorBinding.registerEvents]");
        foreach (SensorBinding rt in routes.Where(BindingFilters.ChangeFilter ?? (BindingFilters.ChangeFilter = BindingFilters.Instance.SelectForChange)))
        {
            rt.changeEvent = reg(rt.eventKey, rt.eventTitle, rt.resetEventKey, rt.eventDescription);
        }
    }
    public static void UpdateThresholdEvents(IEnumerable<SensorBinding> routes, Action<string> onConsole)
    {
        if (onConsole != null)
            onConsole("[SensorBinding.updateEvents]");
        foreach (SensorBinding rt in routes.Where(BindingFilters.ThresholdFilter ?? (BindingFilters.ThresholdFilter = BindingFilters.Instance.SelectForThreshold)))
        {
            double level = rt.readValue();
            // With lastValue 25, a reading of 27 gives true, and gives false when invertThreshold
            // is set.
            rt.changeEvent?.Update(rt.invertThreshold ? level < rt.lastValue.Value : level > rt.lastValue.Value);
        }
    }

    [Serializable]
    private sealed partial class BindingFilters
    {
        /// <summary>
        /// Cached filter delegates shared by every call, filled lazily by the static methods above.
        /// </summary>
        public static Func<SensorBinding, bool> RegisterFilter;
        public static Func<SensorBinding, bool> ChangeFilter;
        public static Func<SensorBinding, bool> ThresholdFilter;
        public static readonly BindingFilters Instance = new BindingFilters();
    }
}
/// <summary>
/// Builds and parses raw WebSocket frames and computes the handshake accept value.
/// </summary>
internal static class WebSocketFrame
{
    public static string ComputeAcceptKey(string tKey)
    {
        // SHA-1 over the ASCII client key followed by a string from the string table, returned as
        // Base64.
        byte[] hash = SHA1.HashData(Encoding.ASCII.GetBytes(tKey + StringTable.rc(-1059452165)));
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Always sets FIN; length under 126 fits in the second byte, up to 65535 uses two extra bytes,
    /// and larger uses eight, for example 300 bytes gives 126 then 1 and 44.
    /// </summary>
    public static byte[] BuildFrame(int tOpcode, byte[] tPayload, byte[] tMask)
    {
        int length = tPayload.Length;
        int headerLength = length < 126 ? 2 : (length <= 65535 ? 4 : 10);
        int maskBit = tMask != null ? 128 : 0;

        byte[] frame = new byte[headerLength + (tMask != null ? 4 : 0) + length];
        frame[0] = (byte)(128 | tOpcode);

        if (length < 126)
        {
            frame[1] = (byte)(maskBit | length);
        }
        else if (length <= 65535)
        {
            frame[1] = (byte)(maskBit | 126);
            frame[2] = (byte)(length >> 8);
            frame[3] = (byte)length;
        }
        else
        {
            frame[1] = (byte)(maskBit | 127);
            for (int i = 0; i < 8; i++)
            {
                frame[2 + i] = (byte)((long)length >> (8 * (7 - i)));
            }
        }

        // Unmasked frames copy the payload as is; masked frames put the four mask bytes after the
        // header and XOR each payload byte with mask[i % 4].
        if (tMask == null)
        {
            Buffer.BlockCopy(tPayload, 0, frame, headerLength, length);
            return frame;
        }

        Array.Copy(tMask, 0, frame, headerLength, 4);
        for (int i = 0; i < length; i++)
        {
            frame[headerLength + 4 + i] = (byte)(tPayload[i] ^ tMask[i % 4]);
        }

        return frame;
    }

    /// <summary>
    /// Extra length bytes that follow the second header byte: 2 for 126, 8 for 127, 0 otherwise;
    /// the mask bit is ignored.
    /// </summary>
    public static int GetPayloadLengthBytes(byte tLengthByte)
    {
        switch (tLengthByte & 127)
        {
            case 127:
                return 8;
            case 126:
                return 2;
        }

        return 0;
    }

    /// <summary>
    /// Returns false when tCount is too short for the length field; headerLength never counts the
    /// four mask-key bytes, so when masked is true the caller must skip those too.
    /// </summary>
    public static bool TryParseHeader(byte[] tBuffer, int tCount, out bool fin, out int opcode, out bool masked, out long payloadLength, out int headerLength)
    {
        fin = false;
        opcode = 0;
        masked = false;
        payloadLength = 0L;
        headerLength = 2;

        if (tCount < 2)
        {
            return false;
        }

        fin = (tBuffer[0] & 128) != 0;
        opcode = tBuffer[0] & 15;
        masked = (tBuffer[1] & 128) != 0;
        payloadLength = tBuffer[1] & 127;

        if (payloadLength == 126L)
        {
            if (tCount < 4)
            {
                return false;
            }

            payloadLength = tBuffer[2] << 8 | tBuffer[3];
            headerLength = 4;
        }
        else if (payloadLength == 127L)
        {
            if (tCount < 10)
            {
                return false;
            }

            payloadLength = 0L;
            for (int i = 0; i < 8; i++)
            {
                payloadLength = payloadLength << 8 | tBuffer[2 + i];
            }
            headerLength = 10;
        }

        return true;
    }

    /// <summary>
    /// XORs in place using the four mask bytes starting at tOffset in tMask, and restarts the mask
    /// cycle at the first byte of tData.
    /// </summary>
    public static void ApplyMask(byte[] tData, byte[] tMask, int tOffset)
    {
        for (int i = 0; i < tData.Length; i++)
        {
            tData[i] ^= tMask[tOffset + i % 4];
        }
    }
}

/*
 * Holds the state of one connection slot. That state covers the identity fields filled in at
 * login, timing and counters, the socket, a receive buffer that rebuilds packets from stream
 * reads, a send lock and the file-transfer state. Received bytes are added with AppendRecv and
 * drained with TryGetPacket until it returns null. ResetAll puts the slot back to its unconnected
 * defaults so it can be reused.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Alvolio;

// ===============================
// € ClientSession — 클라이언트 세션 1개 (PC Client 1개 단위)
// ===============================

public class ClientSession
{
    public int    SlotIndex    { get; init; }
    public string RemoteIp     { get; set; } = "";
    public int    RemotePort   { get; set; } = 0;
    public string AuthFlag     { get; set; } = "*";   // '*' = 미인증
    public string UserCode     { get; set; } = "--";
    public string UserName     { get; set; } = "--";
    public string StorageNo    { get; set; } = "--";
    public string CompanyNo    { get; set; } = "--";
    public string DbName       { get; set; } = "--";
    public string Password     { get; set; } = "";
    public string PcName       { get; set; } = "";

    /// <summary>
    /// Login state is judged only by the first character of AuthFlag: an empty flag or a leading
    /// "*" means not logged in.
    /// </summary>
    public bool   IsAuthenticated => !string.IsNullOrEmpty(AuthFlag) && AuthFlag[0] != '*';
    /// <summary>
    /// Uses the PC name when it is set and the remote IP otherwise, e.g. "[--/--/" plus the IP and
    /// "]" before login.
    /// </summary>
    public string Log_USER        => $"[{UserCode}/{UserName}/{(string.IsNullOrEmpty(PcName) ? RemoteIp : PcName)}]";
    public int    Log_CODE
    {
        get
        {
            try
            {
                // The fraction is dropped. A value outside the int range, or any exception from
                // the conversion, gives 0, so building a log line never fails on a bad user code.
                decimal code = Math.Truncate(Calriren.CalrirenVal(UserCode));
                if (code < int.MinValue || code > int.MaxValue)
                    return 0;
                return (int)code;
            }
            catch { return 0; }
        }
    }

    public ClientState State      { get; set; } = ClientState.Idle;
    public DateTime    ConnTime   { get; set; } = DateTime.Now;
    public DateTime    LastRecv   { get; set; } = DateTime.Now;
    public DateTime    LastSend   { get; set; } = DateTime.Now;
    public string      LastCmd    { get; set; } = "";
    public int         TxCount    { get; set; } = 0;
    public int         HeartbeatMiss { get; set; } = 0;

    public TcpClient?  TcpClient  { get; set; }
    public bool        IsAlive    => TcpClient?.Connected ?? false;

    public bool        IsSmsDevice { get; set; } = false;
    public string      SmsTel      { get; set; } = "";

    // ---- 수신 프레이밍 버퍼 ----
    private byte[] _recvBuf = new byte[65536];
    private int    _recvLen = 0;

    public void AppendRecv(byte[] data, int count)
    {
        AppendRecv(data, 0, count);
    }

    public void AppendRecv(byte[] data, int offset, int count)
    {
        if (count <= 0)
            return;

        // The buffer grows to twice the size needed. With 65,000 bytes buffered and 1,000
        // arriving, it becomes 132,000 bytes.
        if (_recvLen + count > _recvBuf.Length)
            Array.Resize(ref _recvBuf, (_recvLen + count) * 2);

        Array.Copy(data, offset, _recvBuf, _recvLen, count);
        _recvLen += count;
    }

    public string? TryGetPacket()
    {
        // nextOffset is the number of bytes the parsed packet used. The bytes after it are moved
        // to the front, so a partial next packet stays buffered for the next call.
        if (!Calriren.TryParsePacket(_recvBuf, _recvLen, out var packet, out var nextOffset))
            return null;

        Array.Copy(_recvBuf, nextOffset, _recvBuf, 0, _recvLen - nextOffset);
        _recvLen -= nextOffset;
        return packet;
    }

    /// <summary>
    /// Drops buffered bytes but keeps the buffer's current capacity.
    /// </summary>
    public void ResetRecvBuf() { _recvLen = 0; }

    // ---- 전송 잠금 ----
    public SemaphoreSlim SendLock { get; } = new SemaphoreSlim(1, 1);

    // ---- 파일전송 상태 ----
    public FileTransferState FileXfer { get; } = new FileTransferState();

    /// <summary>
    /// Closes the socket, ignoring errors, and clears the file transfer and the receive buffer.
    /// SlotIndex, SendLock and the buffer capacity are kept as they are.
    /// </summary>
    public void ResetAll()
    {
        try { TcpClient?.Close(); } catch { }
        TcpClient = null; RemoteIp = ""; RemotePort = 0; AuthFlag = "*";
        UserCode = "--"; UserName = "--"; StorageNo = "--"; CompanyNo = "--";
        DbName = "--"; Password = ""; PcName = "";
        State    = ClientState.Idle;
        ConnTime = DateTime.Now; LastRecv = DateTime.Now; LastSend = DateTime.Now;
        LastCmd  = ""; TxCount = 0;
        HeartbeatMiss = 0;
        IsSmsDevice = false;
        SmsTel = "";
        FileXfer.Reset();
        ResetRecvBuf();
    }
}

/*
 * Holds the state of one file transfer for a client session; Mode 0 means idle and any other value
 * means a transfer is active.
 */
using System;
using System.IO;

namespace Alvolio;

// ===============================
// € FileTransferState — 파일전송 상태
//   모드(Mode): 0=Idle(대기)
// ===============================
public class FileTransferState
{
    public int    Mode = 0;      // 0=Idle
    public string Gu = "", Rc = "", Fc = "", Suffix = "";
    public string FileName = "", SavePath = "", ClientPath = "";
    public long   TotalSize = 0;
    public long   Remaining = 0;
    public FileStream? Stream;
    public bool   IsActive    => Mode != 0;
    // 진행률 로그 스로틀 — 마지막 출력 시간
    public DateTime LastProgress = DateTime.MinValue;

    /// <summary>
    /// Closes the open stream, ignoring errors, and returns every field except LastProgress to its
    /// idle default.
    /// </summary>
    public void Reset()
    {
        Mode = 0;
        Gu = Rc = Fc = Suffix = "";
        FileName = SavePath = ClientPath = "";
        TotalSize = 0; Remaining = 0;
        try { Stream?.Close(); } catch { }
        Stream = null;
    }
}

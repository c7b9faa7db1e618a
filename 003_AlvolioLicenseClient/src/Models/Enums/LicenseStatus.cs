namespace Alvolio.License.Client.Models.Enums;

/// <summary>라이선스 상태 (서버 status 값)</summary>
public enum LicenseStatus
{
    Normal  = 1,   // 정상
    Grace   = 4,   // 유예 — 읽기전용
    Blocked = 8,   // 차단
    Stopped = 9,   // 사용 중지
}

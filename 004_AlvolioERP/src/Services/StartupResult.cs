/*
 * Four startup outcomes; Ok is zero, so an unset result reads as Ok.
 */

namespace Alvolio.ERP.Services;

/// <summary>
/// 시작 결과
/// </summary>
public enum StartupResult {
    Ok,             // 정상 시작
    UpdateRequired, // 업데이트 필요
    DbBlocked,      // DB 접근 차단
    Cancelled       // 인증 취소
}

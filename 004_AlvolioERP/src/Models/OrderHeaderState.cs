/*
 * Three header states; New is zero and is the default value.
 */
namespace Alvolio.ERP.Models;

/// <summary>
/// 주문 헤더 입력 상태.
/// </summary>
public enum OrderHeaderState {
    New,
    Match,
    Mismatch
}

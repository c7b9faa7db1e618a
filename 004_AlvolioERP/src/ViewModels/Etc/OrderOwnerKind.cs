/*
 * Three owner kinds; Registered is zero and is the default value.
 */
namespace Alvolio.ERP.ViewModels.Etc;

/// <summary>
/// 주문화면 작성자 정보를 표시할 구분.
/// </summary>
public enum OrderOwnerKind {
    Registered,
    Updated,
    Packed
}

/*
 * Three mapping states; Ok is zero, so unset values read as Ok.
 */
namespace Alvolio.ERP.Models;

/// <summary>
/// 상품 매핑 상태.
/// </summary>
public enum ProductStatus {
    Ok,
    NoMaster,
    NoScode
}

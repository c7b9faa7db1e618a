/*
 * Two location modes; Order is zero, so it is the default value.
 */
namespace Alvolio.ERP.Models;

public enum LocationMode {
    Order,   // 주문화면
    Sang     // 상품관리화면
}

/*
 * Three label sort orders; BySangName is zero, the default value.
 */
namespace Alvolio.ERP.Services.Print;

public enum LabelSortOption {
    BySangName,  // 상품명순
    BySangCode,  // 상품코드순
    ByMtigCode
}

/*
 * Holds seven GubuDef entries, one per category screen. Each entry names its table, tab label and
 * name-column header, plus the table:column pairs that refer to it.
 */
namespace Alvolio.ERP.ViewModels.Code
{
    /// <summary>구분 화면(고객/상품/현금/서비스/상품세분1~3)에 대응하는 <see cref="GubuDef"/> 7개.</summary>
    public static class GubuCatalog
    {
        /// <summary>
        /// Every entry keeps the default gcode/gname columns.
        /// </summary>
        public static readonly GubuDef[] All =
        {
            new("gegu", "고객", "gegu", "거 래 처 구 분 명", new[] { "gere:gcode" }),
            new("sagu", "상품", "sagu", "상   품   구   분   명", new[] { "sang:gcode" }),
            new("jegu", "현금", "jegu", "현   금   구   분   명", new[] { "jepo:gcode" }),
            new("segu", "서비스", "segu", "서  비  스  구  분  명", new[] { "ser:gcode" }),
            new("sag1", "상품1", "sag1", "상 품 세 분 1", new[] { "sang:gc1" }),
            new("sag2", "상품2", "sag2", "상 품 세 분 2", new[] { "sang:gc2" }),
            new("sag3", "상품3", "sag3", "상 품 세 분 3", new[] { "sang:gc3" }),
        };
    }
}

/*
 * Three owner column kinds; Warehouse is zero and the default value.
 */
using Alvolio.ERP.Services;

namespace Alvolio.ERP.ViewModels.Etc;

/// <summary>
/// 작성자 정보를 출고/적재/작업 컬럼 중 어디 표시할지.
/// </summary>
public enum PackOwnerKind {
    Warehouse,
    Stacked,
    Completed
}

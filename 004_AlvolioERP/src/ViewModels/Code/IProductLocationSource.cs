/*
 * Read-only scode as a long and sname as a non-nullable string, for implementers.
 */
using Alvolio.ERP.Models;

namespace Alvolio.ERP.ViewModels.Code;

/// <summary>
/// 현재 선택된 상품 정보를 제공하는 메인 폼의 공통 계약.
/// </summary>
public interface IProductLocationSource {
    long CurrentScode { get; }
    string CurrentSname { get; }
}

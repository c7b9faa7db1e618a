using Alvolio.ERP.Models;

namespace Alvolio.ERP.Services.Parsers;

/// <summary>
/// 쇼핑몰 엑셀 파서의 공통 계약.
/// </summary>
public interface IShoppingMallParser {
    /// <summary>이 파서가 처리하는 마켓 식별자.</summary>
    ShoppingMall Mall { get; }

    /// <summary>
    /// 엑셀 파일에서 주문행을 파싱해 OrderRow 리스트로 반환.
    /// </summary>
    /// <param name="filePath">엑셀 파일 경로</param>
    /// <param name="password">암호화된 엑셀 파일 비밀번호 (없으면 null)</param>
    List<OrderRow> Parse(string filePath, string? password = null);
}

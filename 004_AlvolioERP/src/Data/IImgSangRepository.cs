using Alvolio.ERP.Models;

namespace Alvolio.ERP.Data;

/// <summary>
/// IMG_SANG 이미지 메타 테이블 조회.
/// </summary>
public interface IImgSangRepository {
    /// <summary>지정 scode의 IMG_SANG 행.</summary>
    Task<List<ImgSang>> GetByScodeAsync(int scode, CancellationToken ct = default);

    /// <summary>다음 사용 가능한 iseq.</summary>
    Task<int> GetNextSequenceAsync(int scode, CancellationToken ct = default);
}

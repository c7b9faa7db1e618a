/*
 * Declares cancellable async loading of house types and of material rows selected by an integer
 * code.
 */
namespace JalteTor.Services;

/// <summary>
/// 타입·재료 카탈로그 서비스.
/// </summary>
public interface IHouseCatalog
{
    Task<IReadOnlyList<HouseType>> LoadTypesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<HsanRow>>   LoadMaterialsAsync(int code, CancellationToken ct = default);
}

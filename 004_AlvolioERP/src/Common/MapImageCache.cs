/*
 * Maps an int mcode to one JPEG file under the app's image\map folder, the local copy of a storage
 * map image (img_map), with the same save and header check as SangImageCache. GetCachePath creates
 * the folder when it is missing. Saves write a temp file first and then move it over the target.
 */
namespace Alvolio.ERP.Common;

/// <summary>
/// 보관위치 지도 이미지 로컬 캐시 헬퍼.
///
/// 캐시 경로: &lt;AppContext.BaseDirectory&gt;\image\map\m{mcode:D5}.jpg
/// </summary>
public static class MapImageCache {

    /// <summary>캐시 파일 경로 (없으면 폴더만 미리 만듦).</summary>
    public static string GetCachePath(int mcode) {
        string dir = Path.Combine(AppContext.BaseDirectory, "image", "map");
        if (!Directory.Exists(dir)) {
            Directory.CreateDirectory(dir);
        }
        return Path.Combine(dir, $"m{mcode:D5}.jpg");
    }

    /// <summary>캐시에 byte[] 저장 (덮어쓰기). 임시 파일 + move 사용.</summary>
    public static async Task SaveAsync(int mcode, byte[] data, CancellationToken ct = default) {
        string path = GetCachePath(mcode);
        string tempPath = path + ".tmp";
        await File.WriteAllBytesAsync(tempPath, data, ct);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>임의 파일 경로로 JPEG 매직 바이트 검증.</summary>
    public static bool IsValidJpeg(string path) => SangImageCache.IsValidJpeg(path);
}

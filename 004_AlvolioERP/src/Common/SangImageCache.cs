/*
 * Maps an int scode and a gu string to one JPEG file under the app's image\sang folder, and offers
 * existence, size, save, header check and delete on that file. Every member goes through
 * GetCachePath, so any call, even a read, also creates the folder when it is missing. Saves write
 * a temp file first and then move it over the target.
 */
namespace Alvolio.ERP.Common;

/// <summary>
/// 상품 이미지 로컬 캐시 헬퍼.
///
/// 캐시 경로: &lt;AppContext.BaseDirectory&gt;\image\sang\s{scode:D5}_{gu}.jpg
/// </summary>
public static class SangImageCache {

    /// <summary>캐시 파일 경로 (없으면 폴더만 미리 만듦).</summary>
    public static string GetCachePath(int scode, string gu) {
        string dir = Path.Combine(AppContext.BaseDirectory, "image", "sang");
        if (!Directory.Exists(dir)) {
            Directory.CreateDirectory(dir);
        }
        // D5 pads to at least five digits and gu is lowercased, e.g. scode 42 with gu "A" gives
        // s00042_a.jpg; a null gu throws here.
        return Path.Combine(dir, $"s{scode:D5}_{gu.ToLower()}.jpg");
    }

    /// <summary>캐시 파일 존재 여부.</summary>
    public static bool Exists(int scode, string gu)
        => File.Exists(GetCachePath(scode, gu));

    /// <summary>캐시 파일 크기 (없으면 -1).</summary>
    public static long GetSize(int scode, string gu) {
        string p = GetCachePath(scode, gu);
        // -1 marks a missing file, because an existing empty file reports 0.
        return File.Exists(p) ? new FileInfo(p).Length : -1;
    }

    /// <summary>캐시에 byte[] 저장 (덮어쓰기). 임시 파일 + move 사용.</summary>
    public static async Task SaveAsync(int scode, string gu, byte[] data, CancellationToken ct = default) {
        string path = GetCachePath(scode, gu);
        string tempPath = path + ".tmp";
        try {
            // Clears a temp file left by an earlier save; a failed delete is ignored and the write
            // below then overwrites or fails on its own.
            if (File.Exists(tempPath)) {
                File.Delete(tempPath);
            }
        } catch {
            // 무시
        }
        await File.WriteAllBytesAsync(tempPath, data, ct);
        // The cache path only ever receives a fully written file; if the write throws or is
        // cancelled, the previous image stays.
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>캐시 파일이 정상 JPEG인지 간단히 검증 (FF D8 FF 매직 바이트).</summary>
    public static bool IsValidJpeg(int scode, string gu)
        => IsValidJpeg(GetCachePath(scode, gu));

    /// <summary>임의 파일 경로로 JPEG 매직 바이트 검증.</summary>
    public static bool IsValidJpeg(string path) {
        if (!File.Exists(path)) {
            return false;
        }
        try {
            using FileStream fs = File.OpenRead(path);
            // Files shorter than four bytes count as invalid, even though only three bytes are
            // compared.
            if (fs.Length < 4) {
                return false;
            }
            byte[] magic = new byte[3];
            if (fs.Read(magic, 0, 3) != 3) {
                return false;
            }
            return magic[0] == 0xFF && magic[1] == 0xD8 && magic[2] == 0xFF;
        } catch {
            return false;
        }
    }

    /// <summary>파일 삭제 (에러 무시).</summary>
    public static void Delete(int scode, string gu) {
        string p = GetCachePath(scode, gu);
        try {
            if (File.Exists(p)) {
                File.Delete(p);
            }
        } catch {
            // 무시
        }
    }
}

using System;
using System.Collections.Generic;

namespace Alvolio.Windows.WPF.Print;

/// <summary>
/// 행 리스트 → 페이지별 슬라이스 분할 헬퍼.
///
/// <para>예: 35 행 / rowsPerPage=15 → Page 1=15행, Page 2=15행, Page 3=5행.</para>
/// <para>예: 35 행 / 머리=20행 / 뒷장=15행 → Page 1=20행, Page 2=15행.</para>
/// </summary>
public static class PrintPaginator
{
    /// <summary>페이지 메타. <paramref name="Rows"/> 는 원본 컬렉션에서 복사한 슬라이스.</summary>
    public sealed record PrintPage<T>(IReadOnlyList<T> Rows, int PageNo, int TotalPages, bool IsFirst, bool IsLast);

    /// <summary>
    /// 일괄 페이지 분할 — 모든 페이지 동일 행 수.
    /// <paramref name="rowsPerPage"/>=0 또는 negative → ArgumentOutOfRangeException.
    /// </summary>
    public static IReadOnlyList<PrintPage<T>> Plan<T>(IReadOnlyList<T> rows, int rowsPerPage)
    {
        // Zero rows per page would keep the offset at 0, and the loop would never end.
        if (rowsPerPage <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowsPerPage));
        }

        var pages = new List<PrintPage<T>>();
        var offset = 0;

        // do-while: rows=0 이어도 빈 페이지 1개 생성. 남은 행이 없으면 다음 페이지는 만들지 않음.
        do
        {
            // PageNo, TotalPages and the first/last flags stay as placeholders. The page count is
            // only known after the loop, so Finalize fills them in.
            pages.Add(new PrintPage<T>(Slice(rows, offset, rowsPerPage), 0, 0, false, false));
            offset += rowsPerPage;
        } while (offset < rows.Count);

        return Finalize(pages);
    }

    /// <summary>
    /// 첫 페이지 (머리) 와 나머지 (뒷장) 행 수 차등 분할.
    /// 산술: 첫 페이지 = firstPageRows, 두 번째~끝 = otherPageRows.
    /// 예: 35 행 / 머리=20 / 뒷장=15 → Page 1=20, Page 2=15. 35 행 / 머리=10 / 뒷장=15 → Page 1=10, Page 2~3=15+10.
    /// </summary>
    public static IReadOnlyList<PrintPage<T>> Plan<T>(IReadOnlyList<T> rows, int firstPageRows, int otherPageRows)
    {
        if (firstPageRows <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(firstPageRows));
        }

        if (otherPageRows <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(otherPageRows));
        }

        var pages = new List<PrintPage<T>>();
        var offset = 0;

        do
        {
            // Only the first page uses firstPageRows. Example: 35 rows with 10/15 gives pages of
            // 10, 15 and 10 rows.
            var rowsInThisPage = pages.Count == 0 ? firstPageRows : otherPageRows;
            pages.Add(new PrintPage<T>(Slice(rows, offset, rowsInThisPage), 0, 0, false, false));
            offset += rowsInThisPage;
        } while (offset < rows.Count);

        return Finalize(pages);
    }

    private static IReadOnlyList<T> Slice<T>(IReadOnlyList<T> list, int start, int count)
    {
        // The capacity is clamped at 0 because the start can lie past the end of the list. This
        // happens on the single page produced for an empty input.
        var buf = new List<T>(Math.Min(count, Math.Max(0, list.Count - start)));
        for (var i = start; i < list.Count && i < start + count; i++)
        {
            buf.Add(list[i]);
        }

        return buf;
    }

    private static IReadOnlyList<PrintPage<T>> Finalize<T>(List<PrintPage<T>> pages)
    {
        var total = pages.Count;
        for (var i = 0; i < total; i++)
        {
            // Records are immutable, so each page is replaced with a copy. On a single page,
            // IsFirst and IsLast are both true.
            pages[i] = pages[i] with { PageNo = i + 1, TotalPages = total, IsFirst = i == 0, IsLast = i == total - 1 };
        }

        return pages;
    }
}

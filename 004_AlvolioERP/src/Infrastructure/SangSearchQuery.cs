/*
 * Turns the text typed in the product search box into a SQL WHERE clause, and the first character
 * chooses the search mode. Every non-empty result starts with a space, so callers can append it
 * directly, and blank input returns "" for no filter.
 */
using System.Text;

namespace Alvolio.ERP.Infrastructure;

/// <summary>
/// 상품검색화면 통합 검색문구의 의미 분류. VB Sang_Search_1.cs 의 txt_sang(mtiman)·
/// ScanItem3(mseman)·ScanItem(mjuman) 와 동일한 접두 규칙.
///
/// 첫 글자가 모드표식이 되므로 그 자체는 찾으려는 문자열에 들어가지 못한다.
/// "'**결제'에서 '*' 는 표시되지 않습니다." 가 그 이유.
/// </summary>
public static class SangSearchQuery
{
    /// <param name="alias">상품 테이블 별칭. 빈 값이면 비운다.
    /// beSearchMerged 처럼 다른 테이블도 섞일 때 지정한다.</param>
    public static string BuildWhere(string query, string alias = "")
    {
        string q = (query ?? "").Trim();
        if (q.Length == 0) return "";

        string a = string.IsNullOrEmpty(alias) ? "" : alias + ".";

        // "**" : 품목정보 전체 토큰 탐색 (품명·그룹·잔량·바코드·상품코드·비고)
        if (q.StartsWith("**"))
            return BuildTokenAnd(q[2..], new[]
            {
                $"{a}sname", $"{a}kug", $"{a}jum", $"{a}bar", $"{a}bo", $"{a}bigo"
            });

        // "*" : 품명·그룹 토큰 탐색
        if (q.StartsWith("*"))
            return BuildTokenAnd(q[1..], new[] { $"{a}sname", $"{a}kug" });

        // "+" : 상품코드
        if (q.StartsWith("+"))
        {
            // Code text that is not a number yields " WHERE 1=0", which matches no rows. A number
            // returns products whose scode is at or above it.
            if (!int.TryParse(q[1..].Trim(), out int sc))
                return " WHERE 1=0";
            return $" WHERE {a}scode >= {sc}";
        }

        // ">" : 바코드 완전일치
        if (q.StartsWith(">"))
            return $" WHERE {a}bar = '{Esc(q[1..].Trim())}'";

        // "[" : 잔량 앞자리
        if (q.StartsWith("["))
            return $" WHERE {a}jum LIKE '{Esc(q[1..].Trim())}%'";

        // 기본 : 품명 시작검색
        return $" WHERE {a}sname LIKE '{Esc(q)}%'";
    }

    /// <summary>공백으로 나눈 토큰마다 각 열 OR, 그 묶음끼리 AND.</summary>
    private static string BuildTokenAnd(string text, string[] fields)
    {
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return "";

        var sb = new StringBuilder();
        for (int i = 0; i < tokens.Length; i++)
        {
            string tk = Esc(tokens[i]);
            sb.Append(i == 0 ? " WHERE " : " AND ");
            sb.Append('(');
            for (int j = 0; j < fields.Length; j++)
            {
                if (j > 0) sb.Append(" OR ");
                // Each word must appear in at least one of the columns. For example, "*red box"
                // yields " WHERE (sname LIKE '%red%' OR kug LIKE '%red%') AND (sname LIKE '%box%'
                // OR kug LIKE '%box%')".
                sb.Append(fields[j]).Append(" LIKE '%").Append(tk).Append("%'");
            }
            sb.Append(')');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Doubles backslashes and single quotes inside literals. It leaves % and _ untouched, so they
    /// still act as LIKE wildcards.
    /// </summary>
    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("'", "''");
}

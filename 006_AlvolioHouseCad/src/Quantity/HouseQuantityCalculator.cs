using Alvolio.House.Cad.Geometry;

namespace Alvolio.House.Cad.Quantity;

/// <summary>
/// 지붕 수식 행.
/// </summary>
/// <param name="N1">인덱스</param>
/// <param name="Ku">자재코드명(길이 토큰)</param>
/// <param name="Ds">초기값</param>
/// <param name="Gs">폼</param>
/// <param name="Dt">대입 값(변수군, "," 구분)</param>
/// <param name="Gk">계산필드(특수 토큰)</param>
public sealed record HouseFormulaRow(int N1, string Ku, decimal Ds,
                                     string Gs, string Dt, string Gk);

/// <summary>
/// 지붕 수량 계산 결과(행 순서 유지).
/// </summary>
/// <param name="N1">인덱스</param>
/// <param name="Ku">자재명(코드명이 치환되었으면 치환된 표시)</param>
/// <param name="KuChanged">코드명 치환 여부</param>
/// <param name="Gg">최종 식 문자열</param>
/// <param name="Su">계산 결과</param>
public sealed record HouseQuantityResult(int N1, string Ku, bool KuChanged,
                                         string Gg, decimal Su);

/// <summary>
/// 지붕 수량 계산기. 수식 행을 순서대로 평가합니다.
/// </summary>
public static class HouseQuantityCalculator
{
    /// <summary>지붕 수식을 평가해 (N1,Ku,Gg,Su) 행 목록을 반환. 행 순서 유지.</summary>
    public static IReadOnlyList<HouseQuantityResult> Calculate(
        decimal width, decimal length, decimal hg1, decimal hg2,
        IReadOnlyList<HouseFormulaRow> rows)
    {
        // Derived lengths feed the three length tokens; Rb adds 0.2 to the width and Rf doubles
        // the two heights plus 0.1, e.g. 1.5 and 0.5 give 4.2, shown as 5.
        double W = (double)width, H1 = (double)hg1, H2 = (double)hg2;
        double R = HouseGeometry.RafterLength(W, H1, H2);
        double Rb = W + 0.2;
        double Rf = (H1 + H2 + 0.1) * 2;
        string Rr = Math.Ceiling(R).ToString("0");
        string Rro = Rb.ToString("0.#");
        string Rt = Math.Ceiling(Rf).ToString("0");

        // Every row starts at 0 so a reference to a later row resolves to 0 instead of staying an
        // unresolved token.
        var vals = new Dictionary<int, decimal>(); // vals(): N1 -> Su, 시작값 0
        foreach (var row in rows)
            vals[row.N1] = 0m;

        var results = new List<HouseQuantityResult>(rows.Count);
        foreach (var row in rows)
        {
            // The row's own initial value is visible to its own "@N1" reference until the computed
            // result replaces it.
            vals[row.N1] = row.Ds;

            // 계산필드 토큰 "@A0"/"@B1"/"@C0" → 코드명 길이 치환
            string ku = row.Ku, gs = row.Gs;
            bool kuChanged = false;
            string gk0 = row.Gk.Trim();
            switch (gk0)
            {
                case "@A0":
                    ku = ReplaceLastKuToken(row.Ku, Rr);
                    kuChanged = true;
                    break;
                case "@B1":
                    ku = ReplaceLastKuToken(row.Ku, Rro);
                    kuChanged = true;
                    break;
                case "@C0":
                    ku = ReplaceLastKuToken(row.Ku, Rt);
                    kuChanged = true;
                    break;
            }

            if (row.Dt.Trim().Length > 0)
            {
                var parts = row.Dt.Split(',');
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = SetValue(parts[i].Trim(), length, vals);
                // Dt values fill the {0},{1}… placeholders of Gs in order; a row with fewer values
                // than placeholders throws FormatException here.
                gs = string.Format(row.Gs, (object[])parts);
            }

            // Bracket pass: "[expr]" becomes a rounded or C/T/R value inline; with three parts the
            // middle text and the part after the second '[' are held in pendingExpr and, once a block
            // without '[' arrives, that text is appended and all of it is evaluated.
            var kBlocks = gs.Split(']');
            string pendingExpr = "";
            if (kBlocks.Length > 1)
            {
                gs = "";
                for (int k = 0; k < kBlocks.Length; k++)
                {
                    var qTokens = kBlocks[k].Split('[');
                    if (qTokens.Length > 2)
                    {
                        gs += qTokens[0];
                        pendingExpr += qTokens[1];
                        pendingExpr += Computestr(qTokens[2]);
                        continue;
                    }
                    if (qTokens.Length == 2)
                    {
                        gs += qTokens[0];
                        gs += Computestr(qTokens[1]);
                        continue;
                    }
                    if (pendingExpr != "")
                    {
                        pendingExpr += kBlocks[k];
                        gs += Computestr(pendingExpr);
                        pendingExpr = "";
                        continue;
                    }
                    gs += kBlocks[k];
                }
            }
            string gk = gs;

            // Rows are evaluated strictly in list order, so "@N1" sees only results of rows above
            // it.
            decimal su = Compute(gs);
            vals[row.N1] = su;
            results.Add(new HouseQuantityResult(row.N1, ku, kuChanged, gk, su));
        }

        return results;
    }

    /// <summary>마지막 길이 토큰을 치환 — 길이 토큰은 자재코드 끝의 "*" 뒤에 위치.</summary>
    static string ReplaceLastKuToken(string ku, string sz)
    {
        // Only the segment after the last '*' is replaced and "m" is appended; a code without '*'
        // is replaced entirely.
        var seg = ku.Split('*');
        string outStr = "";
        for (int i = 0; i < seg.Length; i++)
            outStr += i == seg.Length - 1 ? sz + "m" : seg[i] + "*";
        return outStr;
    }

    /// <summary>변수 토큰 → 값. "@N1" 행 참조는 그 행의 현재 계산값.</summary>
    static string SetValue(string st, decimal length, Dictionary<int, decimal> vals)
    {
        // Length is passed as decimal text; the current culture decides the separator that
        // DataTable.Compute must then parse.
        if (st == "길이") return length.ToString();
        if (st.Length > 0 && st[0] == '@'
            && int.TryParse(st[1..], out int n) && vals.TryGetValue(n, out var v))
            return v.ToString();
        return st;
    }

    /// <summary>식 문자열 평가.</summary>
    static decimal Compute(string st)
    {
        // Empty or unparseable expressions yield 0 rather than failing the whole calculation.
        if (string.IsNullOrEmpty(st)) return 0m;
        try
        {
            var dt = new System.Data.DataTable();
            return Convert.ToDecimal(dt.Compute(st, ""));
        }
        catch
        {
            // 평가할 수 없는 식은 0.
            return 0m;
        }
    }

    /// <summary>식 토큰 함수 처리 — C/T/R 함수 또는 round(Compute).</summary>
    static string Computestr(string st)
    {
        if (string.IsNullOrEmpty(st)) return "";
        // A leading C, T or R selects ceiling, truncation or rounding of the rest; any other start
        // rounds the whole string.
        char f = st[0];
        string rest = st.Length > 1 ? st[1..] : "";
        return f switch
        {
            'C' => ((long)Math.Ceiling(Compute(rest))).ToString(),
            'T' => ((long)Math.Truncate(Compute(rest))).ToString(),
            'R' => ((long)Math.Round(Compute(rest))).ToString(),
            _ => ((long)Math.Round(Compute(st))).ToString()
        };
    }
}

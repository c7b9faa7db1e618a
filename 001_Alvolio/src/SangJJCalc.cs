using System.Data;

namespace Alvolio;

/// <summary>
/// 상장가 계산 C# 포트  (SangJJ.asp → C#)
/// </summary>
public static class SangJJCalc
{
    // ── DB parameters ─────────────────────────────────────────────────────────
    public record CalcParam(
        int  yy,        // 사용년수계산
        int  mm,        // 사용월계산
        int  m0,        // 입회일 월
        int  d0,        // 입회일 일
        int  y0,        // 사용년수대상년도
        bool  includeXtXi, // TSU + XT - XI 로 계산
        bool  applyIqr);   // fix anomalies outside Q1 - 1.5(Q3-Q1) .. Q3 + 1.5(Q3-Q1)

    public record CalcResult(
        decimal[,] tt,   // 23 × 13 (row 0 = totals, row 22 = monthly estimates)
        decimal jj,      // 합계
        decimal tty,     // 추정량
        decimal regA,    // Y = regA·X + regB
        decimal regB,
        int iqrFixed);  // count of anomalies fixed by iqr

    // ── Main calculation ──────────────────────────────────────────────────────
    /// <param name="tsanRows">DataRows with columns: ym, tsu, xt, xi</param>
    public static CalcResult Calc(DataTable tsanRows, CalcParam p)
    {
        int    c  = p.yy, d  = p.mm;
        int    g  = p.m0, h  = p.d0, n = p.y0;
        var    tt = new decimal[23, 13];

        // ── Build tt[i=1..c, j=1..12] from DB ─────────────────────────────
        int iqrFixed = 0;
        foreach (DataRow row in tsanRows.Rows)
        {
            string ym = row["ym"]?.ToString() ?? "";
            // Expects "yyyy?mm" with the month at offset 5; shorter or non-numeric values are
            // skipped, not counted as zero.
            if (ym.Length < 7) continue;
            if (!int.TryParse(ym[..4], out int yt)) continue;
            if (!int.TryParse(ym.Substring(5, 2), out int mt)) continue;

            int i, j;
            // A month at or after the join month g falls in the usage year that starts in calendar
            // year yt; earlier months belong to the year that started in yt-1. Example: c=3,
            // n=2024, g=4, ym "2024-02" gives j=11, i=2.
            if (mt >= g) { j = mt - g + 1;     i = c + yt - n + 1; }
            else         { j = mt - g + 13;    i = c + yt - n;     }
            // Rows outside the c usage years or the 12 month slots are dropped, so row 0 and rows
            // above c stay free for totals and estimates.
            if (i < 1 || i > c || j < 1 || j > 12) continue;

            decimal tsu = Dec(row["tsu"]);
            decimal xt  = Dec(row["xt"]);
            decimal xi  = Dec(row["xi"]);

            // XT/XI는 출하중지 관련 조정 데이터로 [-] 표시용.
            // 사용자 옵션에 따라 TSU에 더하거나 빼서 표시.
            tt[i, j] = p.includeXtXi ? tsu + xt - xi : tsu;
        }

        // ── IQR anomaly fix ──────────────────────────────────────────────
        if (p.applyIqr && c >= 4)
            ApplyIqr(tt, c, ref iqrFixed);

        // ── Row totals, column totals, grand total ────────────────────────
        for (int i = 1; i <= c; i++)
            for (int j = 1; j <= 12; j++)
            {
                tt[0, 0] += tt[i, j];
                tt[i, 0] += tt[i, j];
                tt[0, j] += tt[i, j];
            }

        // ── 추정량 (decimal — no VBScript variant cap issue) ─────────────
        decimal tty, a = 0, b = 0;
        // One or two years give no trend: one year is used as is, two years are averaged, and the
        // regression coefficients stay 0.
        if (c == 1) tty = Math.Floor(tt[0, 0]);
        else if (c == 2) tty = Math.Floor(tt[0, 0] / 2);
        else
        {
            (tty, a, b) = LinearRegressionCoeff(c, tt);
            tty = Math.Floor(tty);
        }

        // ── Monthly estimates ─────────────────────────────────────────────
        if (tt[0, 0] > 0)
            for (int j = 1; j <= 12; j++)
                tt[22, j] = Math.Floor(tt[0, j] * tty / tt[0, 0]);

        // ── Apply 사용년수/사용월 proration ───────────────────────────────
        decimal jj = 0;
        // d is expected to be at most 11, since month 1 reads tt[22, d+1].
        for (int j = 1; j <= d; j++)
        {
            if (j == 1)
            {
                // The first month is blended with month d+1 by join day: the later in the month h
                // is, the more weight moves to month d+1, with h of 26 or more using month d+1
                // alone.
                if (h < 5)        { jj += tt[22, 1]; }
                else if (h < 13)  { jj += tt[22, 1] * 0.7m + tt[22, d + 1] * 0.3m; }
                else if (h < 19)  { jj += tt[22, 1] * 0.5m + tt[22, d + 1] * 0.5m; }
                else if (h < 26)  { jj += tt[22, 1] * 0.3m + tt[22, d + 1] * 0.7m; }
                else              { jj += tt[22, d + 1]; }
            }
            else jj += tt[22, j];
        }

        return new CalcResult(tt, jj, tty, a, b, iqrFixed);
    }

    // ── Linear regression → returns 추정량 + regression coefficients ──────────
    public static (decimal tty, decimal a, decimal b)
        LinearRegressionCoeff(int n, decimal[,] tt)
    {
        try
        {
            decimal sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
            for (int i = 1; i <= n; i++)
            {
                decimal x = i;
                sumX  += x;
                sumY  += tt[i, 0];
                sumXY += x * tt[i, 0];
                sumXX += x * x;
            }
            decimal denom = (decimal)n * sumXX - sumX * sumX;
            // Only reachable when n is 0 or 1; the mean stands in as both estimate and intercept.
            if (denom == 0)
            {
                decimal m = n > 0 ? sumY / n : 0;
                return (m, 0, m);
            }
            decimal a = ((decimal)n * sumXY - sumX * sumY) / denom;
            decimal b = (sumY - a * sumX) / n;
            // Forecasts the next usage year, x = n+1. Example: yearly totals 100, 120, 140 give
            // a=20, b=80, tty=160.
            decimal tty = (decimal)(n + 1) * a + b;
            return (tty, a, b);
        }
        catch { return (0, 0, 0); }
    }

    /// <summary>Simpler version — returns only 추정량.</summary>
    public static decimal LinearRegressionNext(int n, decimal[,] tt)
        => LinearRegressionCoeff(n, tt).tty;

    // ── IQR anomaly fix — for each month column ───────────────────────────────
    // Replicates VBScript SangJJ.asp lines 135-138:
    //   If tt(i,j) > (q3 + (q3-q1)*1.5) Then tt(i,j) = median
    // Also catches below Q1 - 1.5·IQR (symmetric). Skips when IQR==0.
    public static void ApplyIqr(decimal[,] tt, int yy, ref int totalFixed)
    {
        for (int j = 1; j <= 12; j++)
        {
            decimal[] col = new decimal[yy];
            for (int i = 1; i <= yy; i++) col[i - 1] = tt[i, j];
            Array.Sort(col);

            var (q1, q3) = Quartiles(col);
            decimal iqr = q3 - q1;
            if (iqr == 0) continue; // can't detect anomaly with 0 IQR

            decimal med = Median(col);
            decimal upper = q3 + 1.5m * iqr;
            decimal lower = q1 - 1.5m * iqr;
            for (int i = 1; i <= yy; i++)
            {
                if (tt[i, j] < lower || tt[i, j] > upper)
                {
                    // Outliers get the median of the column as it stood before any replacement, so
                    // fixing one year does not shift the bounds for the others.
                    tt[i, j] = med;
                    totalFixed++;
                }
            }
        }
    }

    public static decimal Median(decimal[] sorted)
    {
        int n = sorted.Length;
        if (n == 0) return 0;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n/2 - 1] + sorted[n/2]) / 2m;
    }

    public static (decimal q1, decimal q3) Quartiles(decimal[] sorted)
    {
        int n = sorted.Length;
        decimal Percentile(double p)
        {
            double idx = (n - 1) * p;
            int lo = (int)Math.Floor(idx), hi = (int)Math.Ceiling(idx);
            if (lo == hi) return sorted[lo];
            // Linear interpolation between neighbouring sorted values, e.g. n=4, p=0.25 gives
            // index 0.75.
            return sorted[lo] + (decimal)(idx - lo) * (sorted[hi] - sorted[lo]);
        }
        // With one value both quartiles are that value; an empty array throws here.
        if (n < 2) return (sorted[0], sorted[n - 1]);
        return (Percentile(0.25), Percentile(0.75));
    }

    private static decimal Dec(object? v) =>
        v == null || v == DBNull.Value ? 0 : Convert.ToDecimal(v);
}

using System.Data;
using Alvolio;

namespace Alvolio.Tests;

/// <summary>001 core helpers that need no database: passwords, packet framing, the stock estimate.</summary>
public class CoreTests
{
    [Fact]
    public void Password_hash_verifies_only_the_same_password()
    {
        var phc = CryptoService.Hash("비밀1234");
        Assert.StartsWith("pbkdf2_sha256$100000$", phc);
        Assert.NotEqual(phc, CryptoService.Hash("비밀1234"));   // fresh salt each time
        Assert.True(CryptoService.Verify("비밀1234", phc));
        Assert.False(CryptoService.Verify("비밀1235", phc));
    }

    [Theory]
    [InlineData("")]
    [InlineData("md5$1$abc")]
    [InlineData("pbkdf2_sha256$x$AAAA$AAAA")]
    [InlineData("pbkdf2_sha256$1000$not-base64!$AAAA")]
    public void Password_verify_rejects_malformed_stored_strings(string phc)
        => Assert.False(CryptoService.Verify("pw", phc));

    [Fact]
    public void Packet_round_trips_when_split_and_when_two_frames_arrive_together()
    {
        const string a = "MTIG\u0011410\u0011A\u001121\u00122026-01-02\u00127\u000E거래처 한글";
        const string b = "PING\u00111";
        byte[] pa = Calriren.BuildPacket(a), pb = Calriren.BuildPacket(b);
        Assert.Equal((byte)Calriren.STX, pa[0]);
        Assert.Equal((byte)Calriren.ETX, pa[^1]);

        // first half only: no frame yet, nothing consumed
        Assert.False(Calriren.TryParsePacket(pa, pa.Length / 2, out _, out int none));
        Assert.Equal(0, none);

        // both frames in one buffer: the first comes out, then the rest gives the second
        var buf = pa.Concat(pb).ToArray();
        Assert.True(Calriren.TryParsePacket(buf, buf.Length, out var p1, out int c1));
        Assert.Equal(a, p1);
        Assert.Equal(pa.Length, c1);
        var rest = buf[c1..];
        Assert.True(Calriren.TryParsePacket(rest, rest.Length, out var p2, out int c2));
        Assert.Equal(b, p2);
        Assert.Equal(pb.Length, c2);

        // a frame without the '*' marker is plain text
        var plain = Calriren.EucKr.GetBytes("\u0002OK\u0011한글\u0003");
        Assert.True(Calriren.TryParsePacket(plain, plain.Length, out var p3, out _));
        Assert.Equal("OK\u0011한글", p3);
    }

    private static DataTable Stock(params (string ym, decimal tsu, decimal xt, decimal xi)[] rows)
    {
        var dt = new DataTable();
        dt.Columns.Add("ym"); dt.Columns.Add("tsu", typeof(decimal)); dt.Columns.Add("xt", typeof(decimal)); dt.Columns.Add("xi", typeof(decimal));
        foreach (var r in rows) dt.Rows.Add(r.ym, r.tsu, r.xt, r.xi);
        return dt;
    }

    [Fact]
    public void Stock_estimate_follows_the_yearly_trend_and_blends_the_join_month()
    {
        // join month 2 of 2025, three usage years: Feb..Jan. Totals 100, 120, 140 -> next year 160.
        var rows = Stock(
            ("2022-02", 30, 15, 5),   // 30 + 15 - 5 = 40 with the XT/XI adjustment
            ("2023-01", 60, 0, 0),
            ("2023-02", 50, 0, 0), ("2024-01", 70, 0, 0),
            ("2024-02", 60, 0, 0), ("2025-01", 80, 0, 0),
            ("2021-05", 999, 0, 0),   // before the three years: dropped
            ("bad", 999, 0, 0));      // malformed: skipped
        var r = SangJJCalc.Calc(rows, new SangJJCalc.CalcParam(yy: 3, mm: 11, m0: 2, d0: 15, y0: 2025, includeXtXi: true, applyIqr: false));

        Assert.Equal(360m, r.tt[0, 0]);
        Assert.Equal((20m, 80m, 160m), (r.regA, r.regB, r.tty));
        Assert.Equal(66m, r.tt[22, 1]);    // floor(150 * 160 / 360)
        Assert.Equal(93m, r.tt[22, 12]);   // floor(210 * 160 / 360), the January column
        // 11 months from day 15: month 1 is half month 1, half month 12; months 2..11 are empty
        Assert.Equal(79.5m, r.jj);

        var noAdj = SangJJCalc.Calc(rows, new SangJJCalc.CalcParam(3, 11, 2, 15, 2025, includeXtXi: false, applyIqr: false));
        Assert.Equal(350m, noAdj.tt[0, 0]);
    }

    [Fact]
    public void Stock_estimate_replaces_an_outlier_month_by_the_median_from_four_years()
    {
        var rows = Stock(("2021-01", 10, 0, 0), ("2022-01", 10, 0, 0), ("2023-01", 12, 0, 0), ("2024-01", 100, 0, 0));
        var p = new SangJJCalc.CalcParam(4, 1, 1, 1, 2025, includeXtXi: false, applyIqr: true);
        var r = SangJJCalc.Calc(rows, p);
        Assert.Equal(1, r.iqrFixed);
        Assert.Equal(11m, r.tt[4, 1]);     // median of 10, 10, 12, 100
        Assert.Equal(0, SangJJCalc.Calc(rows, p with { applyIqr = false }).iqrFixed);
    }
}

/*
 * Tests sales and purchase slips by building the editors' own packets through reflection and
 * sending them over the link. The editor's pending reply is completed the way its OnTcpPacket
 * does, then results are read back with LoadRecordAsync, direct SQL or the stock and purchase
 * report view models. InitializeAsync saves one customer through the customer editor's packet. It
 * then clears that customer's mtig rows and the tsan rows on both slip dates, so each test starts
 * with the customer and no slips.
 */
using System.Data;
using System.Reflection;
using Alvolio;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Code;
using Alvolio.ERP.ViewModels.Doc;
using Alvolio.ERP.ViewModels.Report;

namespace Alvolio.Tests;

/// <summary>
/// Sales (MtigViewModel, mgu 21) and purchase (MitgViewModel, mgu 11) slips against MariaDB and the
/// CalrirenServer stand-in. SaveAsync/DeleteAsync name MessageBox and can't be JIT-compiled here, so
/// the tests send the packets those commands build and read the reply the way OnTcpPacket does, then
/// reload the slip through LoadRecordAsync as the editor does.
/// </summary>
[Collection("db")]
public class SlipTests : IAsyncLifetime
{
    private TestLink _link = null!;
    /// <summary>
    /// The customer code used by every slip and lookup in this class.
    /// </summary>
    private const long Customer = 990121;

    public async Task InitializeAsync()
    {
        _link = await TestLink.StartAsync();
        // The gere row is removed first, so the A packet adds the customer under this exact code.
        await CalrirenDB.ExecuteAsync("DELETE FROM gere WHERE code=@c", ("@c", Customer));
        // the customer as its editor saves it, without 인쇄상호 (bname)
        var cust = new CustomerEditViewModel(_link.App, _link.Tcp, _link.Conn);
        await cust.InitializeAsync("추가", 0);
        cust.Name = "전표거래처";
        cust.Tel = "02-1";
        // BuildSavePacket is called with gu A and the fixed code, and a reply starting with O:
        // means the save succeeded.
        Assert.StartsWith("O:", await SendAsync(cust, "A", Call(cust, "BuildSavePacket", "A", Customer)));
        await CalrirenDB.ExecuteAsync("DELETE FROM mtig WHERE code=@c", ("@c", Customer));
        await CalrirenDB.ExecuteAsync("DELETE FROM tsan WHERE mday IN ('2026-11-02','2026-11-03')");
    }

    public async Task DisposeAsync() => await _link.DisposeAsync();

    /// <summary>
    /// Calls a private instance method by name and casts its result to string, so it fits only
    /// methods that return a string.
    /// </summary>
    private static string Call<T>(T vm, string method, params object[] args)
        => (string)typeof(T).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args)!;

    /// <summary>
    /// Sends a packet as SaveAsync/DeleteAsync do: the editor's pending gu and completion source are
    /// set, and its own OnTcpPacket completes it with "O:no1" or "E:message".
    /// </summary>
    private async Task<string> SendAsync<T>(T vm, string gu, string packet)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // _pendingGu and _pendingTcs are set before sending, so the editor's own handler takes the
        // reply for this request.
        typeof(T).GetField("_pendingGu", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, gu);
        typeof(T).GetField("_pendingTcs", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, tcs);
        await _link.Tcp.SendAsync(packet);
        // Five seconds bounds the wait, so a missing reply fails the test with a timeout instead
        // of hanging it.
        return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    private static readonly DateTime Day = new(2026, 11, 2);

    /// <summary>
    /// Two shared lines: product 1001 at 3 × 1000, and a line with scode 0 at 1 × 500, 3500 before
    /// tax.
    /// </summary>
    private static void Rows(Action<long, string, decimal, decimal> add)
    {
        add(1001, "볼트", 3m, 1000m);
        add(0, "운반비", 1m, 500m);
    }

    [Fact]
    public async Task SalesSlip_SavedReloadedRedatedAndDeleted()
    {
        var vm = new MtigViewModel(_link.Tcp, _link.Conn, _link.App) { Mday = Day, CodeText = Customer.ToString() };
        Rows((sc, n, su, tg) => vm.Items.Add(new TsanItem { Scode = sc, Sname = n, Su = su, Tg = tg }));
        vm.Recalculate();
        Assert.Equal((3850m, 3850m), (vm.Hap, vm.Tgs));    // (3000+500) + 10% VAT; tgs is the total

        // The text after O: in the reply is the slip number no1 that the server assigned.
        string reply = await SendAsync(vm, "A", Call(vm, "BuildSavePacket", "A", 0L, Customer));
        Assert.StartsWith("O:", reply);
        long no1 = Calriren.CalrirenInt(reply[2..]);
        Assert.True(no1 > 0);

        var back = new MtigViewModel(_link.Tcp, _link.Conn, _link.App);
        await back.LoadRecordAsync("2026-11-02", no1);
        Assert.Equal("전표거래처", back.Cname);
        // Gs is the amount before VAT: 3 × 1000 + 1 × 500 = 3500.
        Assert.Equal(3500m, back.Gs);
        Assert.Equal(["볼트", "운반비", ""], back.Items.Select(i => i.Sname));   // trailing blank row
        Assert.Equal(3m, back.Items[0].Su);

        // re-picking the customer keeps the opening balance: only slips before this one count
        decimal opening = back.Jjg;
        await back.ApplyCustomerAsync(Customer, "전표거래처", "02-1", 0);
        Assert.Equal(opening, back.Jjg);

        // typing into the trailing blank row appends a new blank one and recounts the totals
        back.Items[^1].Sname = "너트";
        back.Items[^2].Su = 2m;
        back.Items[^2].Tg = 250m;
        // The new 너트 line (2 × 250 = 500) raises Gs from 3500 to 4000, and a fresh blank row makes
        // four rows.
        Assert.Equal(4, back.Items.Count);
        Assert.Equal("", back.Items[^1].Sname);
        Assert.Equal(4000m, back.Gs);

        // date change: the packet ChangeDateInternalAsync sends (key with the original date, ␎B␒new date)
        string key = string.Join("\u0012", "21", "2026-11-02", no1.ToString(), "0", Customer.ToString(), "", "1", "0");
        reply = await SendAsync(back, "B", $"MTIG\u0011410\u0011B\u0011{key}\u000EB\u00122026-11-03\u000E");
        Assert.StartsWith("O:", reply);
        // The moved slip gets a new no1 on the new date, read from the reply.
        long newNo1 = Calriren.CalrirenInt(reply[2..]);
        await back.LoadRecordAsync("2026-11-03", newNo1);
        Assert.Equal(new DateTime(2026, 11, 3), back.Mday);
        // Three rows are the two saved lines plus the blank; the 너트 line was never saved, so it is
        // not in the moved slip.
        Assert.Equal(3, back.Items.Count);

        reply = await SendAsync(back, "D", Call(back, "BuildDeletePacket"));
        Assert.StartsWith("O:", reply);
        // After the delete, no tsan line of the slip remains on the new date.
        Assert.Equal(0L, Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
            "SELECT COUNT(*) FROM tsan WHERE mgu=21 AND mday='2026-11-03' AND no1=@n", ("@n", newNo1))));
    }

    [Fact]
    public async Task SalesAndPurchase_MoveTheStockReport_DeleteGivesItBack()
    {
        // Sales lines for the two codes are cleared, and each code gets storage 1 stock of 40 and
        // 25, so the report's starting figures are known.
        await CalrirenDB.ExecuteAsync("DELETE FROM tsan WHERE scode IN (990131, 990132)");
        await CalrirenDB.ExecuteAsync("REPLACE INTO sang (scode, sname) VALUES (990131, '재고볼트'), (990132, '재고너트')");
        await CalrirenDB.ExecuteAsync("REPLACE INTO sangc (scode, cno, cjg) VALUES (990131, 1, 40), (990132, 1, 25)");
        // Sale saves a sales slip into storage 1 with one line per row, each at 100, and returns
        // its no1.
        async Task<long> Sale(params (long Scode, decimal Su)[] rows)
        {
            var vm = new MtigViewModel(_link.Tcp, _link.Conn, _link.App) { Mday = Day, CodeText = Customer.ToString(), Cno = 1 };
            foreach (var (sc, su) in rows) vm.Items.Add(new TsanItem { Scode = sc, Sname = "재고", Su = su, Tg = 100m });
            return Calriren.CalrirenInt((await SendAsync(vm, "A", Call(vm, "BuildSavePacket", "A", 0L, Customer)))[2..]);
        }
        var report = new JegoReportViewModel { BaseDate = Day, SelectedStorage = 1 };
        async Task<decimal[]> Stock()
        {
            // Stock runs the report's own BuildQuery and returns hjg for the two codes, in that
            // order.
            var rows = (await CalrirenDB.DtAsync(Call(report, "BuildQuery"))).Rows.Cast<DataRow>();
            return [.. new[] { 990131L, 990132L }.Select(s => Convert.ToDecimal(rows.Single(r => Convert.ToInt64(r["scode"]) == s)["hjg"]))];
        }

        await Sale((990131, 3m), (990132, 5m));
        var buy = new MitgViewModel(_link.Tcp, _link.Conn, _link.App) { Mday = Day, CodeText = Customer.ToString(), Cno = 1 };
        buy.Items.Add(new MitgItem { Scode = 990132, Sname = "재고너트", Su = 10m, Ig = 60m });
        Assert.StartsWith("O:", await SendAsync(buy, "A", Call(buy, "BuildSavePacket", "A", 0L, Customer)));
        long second = await Sale((990131, 1m));
        // 990131: 40 − 3 − 1 = 36; 990132: 25 − 5 + 10 bought = 30.
        Assert.Equal([36m, 30m], await Stock());

        var back = new MtigViewModel(_link.Tcp, _link.Conn, _link.App);
        await back.LoadRecordAsync("2026-11-02", second);
        Assert.StartsWith("O:", await SendAsync(back, "D", Call(back, "BuildDeletePacket")));
        // Deleting the second sale gives back its 1 unit (36 + 1 = 37), while 990132 stays at 30.
        Assert.Equal([37m, 30m], await Stock());
    }

    [Fact]
    public async Task CustomerLookupByCode_GivesNameAndOpeningBalance()
    {
        // Two rows dated before Day: hms 7000 on a sales header (mgu 21) and 4000 on a purchase
        // header (mgu 11). Each view model's lookup reads only its own kind into Jjg.
        await CalrirenDB.ExecuteAsync("INSERT INTO mtig (mgu, mday, no1, code, hms) VALUES (21, '2026-11-01', 1, @c, 7000), (11, '2026-11-01', 1, @c, 4000)", ("@c", Customer));
        var sales = new MtigViewModel(_link.Tcp, _link.Conn, _link.App) { Mday = Day, CodeText = Customer.ToString() };
        await sales.LookupCustomerAsync();
        Assert.Equal(("전표거래처", 7000m), (sales.Cname, sales.Jjg));
        var purchase = new MitgViewModel(_link.Tcp, _link.Conn, _link.App) { Mday = Day, CodeText = Customer.ToString() };
        await purchase.LookupCustomerAsync();
        Assert.Equal(("전표거래처", 4000m), (purchase.Cname, purchase.Jjg));
    }

    [Fact]
    public async Task PurchaseSlip_SavedAsMgu11ReloadedAndDeleted()
    {
        var vm = new MitgViewModel(_link.Tcp, _link.Conn, _link.App) { Mday = Day, CodeText = Customer.ToString() };
        Rows((sc, n, su, ig) => vm.Items.Add(new MitgItem { Scode = sc, Sname = n, Su = su, Ig = ig }));
        // the typed purchase price is Ig; Tg keeps the product's sale price
        vm.Items.Add(new MitgItem { Scode = 90121, Sname = "앵글", Su = 10m, Tg = 25000m, Ig = 20500m });
        vm.Recalculate();
        // Gs = 3 × 1000 + 1 × 500 + 10 × 20500 = 208500, and Tgs adds 10% VAT to give 229350.
        Assert.Equal((208500m, 229350m), (vm.Gs, vm.Tgs));   // tgs is the total

        string reply = await SendAsync(vm, "A", Call(vm, "BuildSavePacket", "A", 0L, Customer));
        Assert.StartsWith("O:", reply);
        long no1 = Calriren.CalrirenInt(reply[2..]);
        // The save must leave exactly one mgu 11 header for this slip and customer.
        Assert.Equal(1L, Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
            "SELECT COUNT(*) FROM mtig WHERE mgu=11 AND mday='2026-11-02' AND no1=@n AND code=@c", ("@n", no1), ("@c", Customer))));

        var back = new MitgViewModel(_link.Tcp, _link.Conn, _link.App);
        await back.LoadRecordAsync("2026-11-02", no1);
        Assert.Equal(208500m, back.Gs);
        Assert.Equal(["볼트", "운반비", "앵글", ""], back.Items.Select(i => i.Sname));

        // the purchase report reads the line at the typed price
        var report = new TsangReportViewModel { IsPurchase = true, BaseDate = Day };
        await report.LoadDetailAsync(Customer, "전표거래처");
        var line = Assert.Single(report.DetailRows, r => r.Scode == 90121);
        // Tg is the typed purchase price 20500, and Tgem is 10 × 20500 = 205000.
        Assert.Equal((20500m, 205000m), (line.Tg, line.Tgem));

        // printed mark of a purchase slip names its kind (mgu 11)
        reply = await SendAsync(back, "P", "MTIG\u0011410\u0011P\u00112026-11-02\u0012" + no1 + "\u001211");
        Assert.StartsWith("O:", reply);
        await back.LoadRecordAsync("2026-11-02", no1);
        // After printing, the reloaded slip reports IsPrintLocked.
        Assert.True(back.IsPrintLocked);

        reply = await SendAsync(back, "D", Call(back, "BuildDeletePacket"));
        Assert.StartsWith("O:", reply);
        // The delete removes the mgu 11 header as well as the lines.
        Assert.Equal(0L, Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(
            "SELECT COUNT(*) FROM mtig WHERE mgu=11 AND mday='2026-11-02' AND no1=@n", ("@n", no1))));
    }
}

/*
 * Drives the ERP's document view models end to end over the live TCP link and the MariaDB
 * database. Most tests first clear or seed rows through CalrirenDB. They then build a save or
 * delete packet, either by calling the view model's private builder through Build or by joining
 * its fields inline with \x11 between fields, \x12 between values and \x0E between sections.
 * ThroughAsync sends that packet with the editor armed to receive the reply, and an "O:" prefix
 * marks success. The result is checked by loading it into a fresh view model or by counting rows
 * with CountAsync.
 */
using System.Globalization;
using System.Reflection;
using Alvolio;
using Alvolio.ERP;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.Tests;

/// <summary>
/// The ERP's other documents (cash slips, cash book, services, memos, calendar, main lookup, customer
/// statement, production and consumption slips, tax invoices and bills, barcode labels) against the
/// CalrirenServer stand-in and MariaDB. Their save and delete commands name MessageBox, so they
/// cannot be compiled here: the tests send the packet the editor builds (or builds inline, for the
/// memo and the delete packets), let the editor's own reply handler complete its pending save, and
/// read the result back through the editor's load.
/// </summary>
[Collection("db")]
public class DocTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test; until then the
    /// null-forgiving default stands in for the missing value, so the three properties below are
    /// usable only inside a test.
    /// </summary>
    private TestLink _link = null!;
    private TcpClientService _tcp => _link.Tcp;
    private ConnectionService _conn => _link.Conn;
    private AppState _app => _link.App;

    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test starts its own link
    /// and disposes it afterwards; the "db" collection keeps these tests from running in parallel
    /// with others in that collection.
    /// </summary>
    public async Task InitializeAsync() => _link = await TestLink.StartAsync();

    public async Task DisposeAsync() => await _link.DisposeAsync();

    /// <summary>
    /// Computed once when the class is first used, in the yyyy-MM-dd form that both the packets and
    /// the SQL date parameters use.
    /// </summary>
    private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Looks up a private instance method by name and invokes it, casting the result to string. The
    /// arguments must box to the exact parameter types, as with 0L for a long. A missing method
    /// fails on the null-forgiving dereference, and an exception thrown inside the method arrives
    /// wrapped in TargetInvocationException.
    /// </summary>
    private static string Build<T>(T vm, string method, params object[] args)
        => (string)typeof(T).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args)!;

    /// <summary>
    /// Sends a packet with the editor waiting for it as its save and delete do (_pendingGu,
    /// _pendingTcs), and returns what the editor's OnTcpPacket made of the reply.
    /// </summary>
    private async Task<string> ThroughAsync(object vm, string gu, string packet)
    {
        // Uses the runtime type, so the private fields are found only if they are declared on that
        // concrete class itself, not on a base class.
        var t = vm.GetType();
        // Running continuations asynchronously keeps the awaiting test code off the thread on
        // which the editor's packet handler completes the task.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both fields are set before anything is sent, so a reply that arrives quickly still finds
        // the editor waiting for this command letter.
        t.GetField("_pendingGu", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, gu);
        t.GetField("_pendingTcs", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, tcs);
        // Every packet raised during the wait is recorded here, but only to build the timeout
        // message; the subscription comes before the send so that early replies are recorded too.
        var seen = new List<string>();
        Action<string> h = seen.Add;
        _tcp.PacketReceived += h;
        try
        {
            await _tcp.SendAsync(packet);
            // The result is whatever the editor's handler put into the task, such as "O:991501:1".
            // If the handler never completes it, WaitAsync throws TimeoutException after ten
            // seconds.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException)
        {
            // Turns the field and value separators into | and ^ so that the replies that did
            // arrive are readable in the failure message.
            throw new TimeoutException("replies: " + string.Join(" | ", seen).Replace('\x11', '|').Replace('\x12', '^'));
        }
        finally { _tcp.PacketReceived -= h; }
    }

    [Fact]
    public async Task CashSlip_SavedReloadedAndDeleted()
    {
        // Clears today's cash slip rows so that rows left by earlier runs do not appear in the
        // reload.
        await CalrirenDB.ExecuteAsync("DELETE FROM jepo WHERE jdate=@d", ("@d", Today));
        var vm = new HenViewModel(_tcp, _conn);
        var rows = new List<HenItem>
        {
            new() { CodeId = "411-01", Jname = "현금매출", Ig = 5000m },
            new() { CodeId = "812-02", Jname = "소모품", Tg = 1200m },
        };

        // The builder takes the command letter, the date and the rows, and the editor's reply
        // handler turns the server's answer into the returned string.
        Assert.StartsWith("O:", await ThroughAsync(vm, "A", Build(vm, "BuildPacket", "A", Today, rows)));
        await vm.LoadAsync();
        // Items also holds blank rows with an empty CodeId, so only coded rows are compared.
        var saved = vm.Items.Where(i => i.CodeId != "").ToList();
        Assert.Equal(["411-01", "812-02"], saved.Select(i => i.CodeId));
        // The totals are the sums of the saved rows: income 5000 from the sales row and expense
        // 1200 from the supplies row.
        Assert.Equal(5000m, vm.TotalIg);
        Assert.Equal(1200m, vm.TotalTg);

        // the delete packet of DeleteAsync: date␒9␒0
        Assert.StartsWith("O:", await ThroughAsync(vm, "D", string.Join('\x11', "HEN", "510", "D", string.Join('\x12', Today, "9", "0"))));
        // After the delete, only blank rows may remain.
        await vm.LoadAsync();
        Assert.DoesNotContain(vm.Items, i => i.CodeId != "");
    }

    [Fact]
    public async Task CashBook_AfterTheCashSlip_KeepsItsRowsOnce_NextDayOpensWithTheBalance()
    {
        // Clears today's cash rows and today's mtig rows of mgu 11 and 21, so that only this
        // test's entries move today's balance.
        await CalrirenDB.ExecuteAsync("DELETE FROM jepo WHERE jdate=@d", ("@d", Today));
        await CalrirenDB.ExecuteAsync("DELETE FROM mtig WHERE mday=@d AND mgu IN (11,21)", ("@d", Today));
        var hen = new HenViewModel(_tcp, _conn);
        Assert.StartsWith("O:", await ThroughAsync(hen, "A", Build(hen, "BuildPacket", "A", Today, new List<HenItem>
        {
            new() { CodeId = "411-01", Jname = "현금매출", Ig = 55000m },
            new() { CodeId = "812-02", Jname = "소모품", Tg = 23000m },
        })));
        await hen.LoadAsync();
        // The day's movement is income minus expense: 55000 - 23000 = 32000.
        Assert.Equal(32000m, hen.Balance - hen.PrevBalance);
        // the next day's cash slip: the date set as the date picker sets it, then loaded as OnJdateChanged loads it
        var next = new HenViewModel(_tcp, _conn);
        typeof(HenViewModel).GetField("_jdate", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(next, DateTime.Today.AddDays(1));
        // Reloads the next-day slip on each call, so the opening balance it returns reflects the
        // database at that moment.
        async Task<decimal> Opening() { await next.LoadAsync(); return next.PrevBalance; }
        // The next day opens with today's closing balance.
        Assert.Equal(hen.Balance, await Opening());

        // the cash book loads the slip's rows and sends them again with its own (non-cash) entry
        var vm = new Hen2ViewModel(_tcp, _conn);
        await vm.LoadAsync();
        // The pair is equal on both sides (3000 against 3000), so the cash balance checked again
        // below must not change.
        vm.Items.Add(new Hen2Item { CodeId = "101-01", Jname = "보통예금", Ig = 3000m, Gu1 = "1" });
        vm.Items.Add(new Hen2Item { CodeId = "251-01", Jname = "외상매입금", Tg = 3000m, Gu1 = "1" });
        // Only editable rows with a code are sent, and this includes the cash slip's rows that the
        // book reloaded.
        var rows = vm.Items.Where(i => i.IsEditable && i.CodeId != "").ToList();
        Assert.StartsWith("O:", await ThroughAsync(vm, "A", Build(vm, "BuildPacket", "A", Today, rows)));
        await vm.LoadAsync();
        // Resending the slip's rows with the book's save leaves each of them once, followed by the
        // two new rows.
        Assert.Equal(["411-01", "812-02", "101-01", "251-01"], vm.Items.Where(i => i.CodeId != "").Select(i => i.CodeId));
        Assert.Equal(hen.Balance, await Opening());

        // The cash book's delete carries only the date.
        Assert.StartsWith("O:", await ThroughAsync(vm, "D", string.Join('\x11', "HEN2", "520", "D", Today)));
        await vm.LoadAsync();
        Assert.DoesNotContain(vm.Items, i => i.CodeId != "");
        // With the day's rows gone, the next day opens at today's previous balance again, without
        // the 32000.
        Assert.Equal(hen.PrevBalance, await Opening());
    }

    [Fact]
    public async Task CashSlipAndBook_DateChangedDuringALoad_ShowTheNewDate()
    {
        var next = DateTime.Today.AddDays(1);
        // Clears both days before one coded row is written for today, so a load of today that
        // landed late would show up as a coded row.
        await CalrirenDB.ExecuteAsync("DELETE FROM jepo WHERE jdate IN (@d,@n)", ("@d", Today), ("@n", next.ToString("yyyy-MM-dd")));
        await CalrirenDB.ExecuteAsync("INSERT INTO jepo (jdate,gu,no1,no2,gu1,code,id,tg,ig) VALUES (@d,'9',1,0,'0','411','01',0,5000)", ("@d", Today));
        var book = new Hen2ViewModel(_tcp, _conn);
        var slip = new HenViewModel(_tcp, _conn);

        // another session holds jepoh, so both loads of today are still running when the date changes
        await using var hold = CalrirenDB.NewConn();
        await hold.OpenAsync();
        // A WRITE lock taken on the other connection blocks reads of jepoh from other sessions
        // until UNLOCK TABLES, which holds both of today's loads in mid-flight.
        await new MySqlConnector.MySqlCommand("LOCK TABLES jepoh WRITE", hold).ExecuteNonQueryAsync();
        // Started but not awaited, so that the date changes while they are still running.
        var loads = new[] { book.LoadAsync(), slip.LoadAsync() };
        // The cash book's date goes through its public property.
        book.Jdate = next;
        // the cash slip: the date set as the date picker sets it, then loaded as OnJdateChanged loads it
        typeof(HenViewModel).GetField("_jdate", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(slip, next);
        await slip.LoadAsync();
        // Releasing the lock lets the stalled loads of today finish, and they are awaited only
        // after the release.
        await new MySqlConnector.MySqlCommand("UNLOCK TABLES", hold).ExecuteNonQueryAsync();
        await Task.WhenAll(loads);

        // Neither view shows today's row, so the late loads of the old date did not overwrite the
        // empty next day.
        Assert.DoesNotContain(book.Items, i => i.CodeId != "");
        Assert.DoesNotContain(slip.Items, i => i.CodeId != "");
    }

    [Fact]
    public async Task ServiceRecord_SavedWithNewNumberAndReloaded()
    {
        // REPLACE makes the customer exist with this name whatever an earlier run left behind.
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code,name) VALUES (991501,'서비스고객')");
        // With no earlier service records for this customer, the new record is number 1.
        await CalrirenDB.ExecuteAsync("DELETE FROM ser WHERE code=991501");
        var vm = new VserEditorViewModel(_tcp, _app);
        await vm.InitAsync();
        // Starts a new record and fills in the customer by its code, as the editor's customer
        // lookup does.
        await vm.NewAsync();
        await vm.LookupGereAsync(991501);
        vm.Jek = "보일러 점검";
        vm.Txt = "방문 예정";

        var reply = await ThroughAsync(vm, "A", Build(vm, "BuildPacket", "A"));
        // The reply carries the customer code and the new record number.
        Assert.Equal("O:991501:1", reply);

        var back = new VserEditorViewModel(_tcp, _app);
        await back.LoadAsync(991501, 1);
        Assert.Equal(("서비스고객", "보일러 점검", "방문 예정", true), (back.GereName, back.Jek, back.Txt, back.IsCheck));

        // The delete packet is built by the editor that loaded the record, so it names that
        // record.
        Assert.StartsWith("O:", await ThroughAsync(back, "D", Build(back, "BuildDeletePacket")));
        Assert.Equal(0, Calriren.CalrirenInt(await CalrirenDB.ScalarAsync("SELECT COUNT(*) FROM ser WHERE code=991501")));
    }

    [Fact]
    public async Task Memo_SavedAndReloaded()
    {
        // Clears user 1's memos so that the next number is 1, as the inline packet below assumes.
        await CalrirenDB.ExecuteAsync("DELETE FROM umemo WHERE code=1");
        var vm = new UmemoViewModel(_tcp, _conn, _app);
        // Built on the editor and not used directly afterwards; the assertion on its rows shows
        // that it picks up records the editor reports through OnRecordSaved.
        var search = new UmemoSearchViewModel(vm);
        await vm.NewAsync();
        (vm.Jek, vm.Txt) = ("거래처 연락", "내일 오전 전화");
        // the packet SaveAsync builds for a new memo of user 1 (next no1 = 1)
        string packet = string.Join('\x11', "UMEMO", "312", "A", "1\x12" + "1\x12" + "0\x12" + "0\x12" + "0\x0E"
            + "insert into umemo (code,no1,mday,jek,txt,gu,gcode)\x0E"
            + string.Join('\x12', "(", "1", "1", vm.Mday, vm.Jek, vm.Txt, "0", "", ")") + "\x0E");

        // The reply carries the new memo number.
        Assert.Equal("O:1", await ThroughAsync(vm, "A", packet));
        // SaveAsync's success hands the memo to the search list, which shows its text
        vm.OnRecordSaved!(1, vm.Mday, vm.Jek, vm.Gu);
        // Exactly one row must appear, holding the memo's text.
        Assert.Equal(("거래처 연락", "내일 오전 전화"), (search.Rows.Single().Jek, search.Rows.Single().Txt));

        var back = new UmemoViewModel(_tcp, _conn, _app);
        await back.LoadRecordAsync(1, 1);
        // A loaded memo is no longer new.
        Assert.Equal(("거래처 연락", "내일 오전 전화", false), (back.Jek, back.Txt, back.IsNew));
    }

    [Fact]
    public async Task Calendar_CountsTheMonth_AndListsThePreselectedDay()
    {
        // Seeds a customer, two service visits and two memos in February 2001 after clearing that
        // month.
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code,name) VALUES (991541,'달력고객')");
        await CalrirenDB.ExecuteAsync("DELETE FROM ser WHERE mday LIKE '2001-02%'");
        await CalrirenDB.ExecuteAsync("DELETE FROM umemo WHERE mday LIKE '2001-02%'");
        await CalrirenDB.ExecuteAsync("INSERT INTO ser (code,no1,mday,jek,gcode,gu) VALUES " +
            "(991541,1,'2001-02-01','방문 점검','01',1),(991541,2,'2001-02-14','재방문','01',1)");
        // user 1's memo counts, another user's private one (gu 1) does not
        await CalrirenDB.ExecuteAsync("INSERT INTO umemo (code,no1,mday,jek,gu,u_tm) VALUES " +
            "(1,9941,'2001-02-01','내 메모',1,''),(2,9942,'2001-02-01','남의 메모',1,'')");
        var vm = new CalendarViewModel(_tcp, _app);
        await vm.LoadMonthAsync(2001, 2);

        // Six weeks of seven days make 42 cells. 1 February 2001 is a Thursday, so the grid starts
        // on the Sunday before it, 28 January.
        Assert.Equal((42, new DateTime(2001, 1, 28)), (vm.Days.Count, vm.Days[0].Date));
        var first = vm.Days.Single(d => d.Date == new DateTime(2001, 2, 1));
        // The 1st counts one memo (only user 1's) and one service, and it is the preselected day.
        Assert.Equal((1, 1, true), (first.UmemoCount, first.SerCount, first.IsSelected));
        Assert.Equal(1, vm.Days.Single(d => d.Date == new DateTime(2001, 2, 14)).SerCount);
        // the selected 1st fills the day list without being awaited
        for (int i = 0; i < 100 && !vm.DayItems.Any(x => x.Kind == "Ser"); i++) await Task.Delay(50);
        // A service appears with the customer's name in brackets before the visit text.
        Assert.Contains(vm.DayItems, x => x.Title == "[달력고객] 방문 점검");
        Assert.Contains(vm.DayItems, x => x.Title.EndsWith("내 메모"));
        Assert.DoesNotContain(vm.DayItems, x => x.Title.EndsWith("남의 메모"));
    }

    [Fact]
    public async Task Statement_LoadsTheCustomer_AndTakesPurchasesWhenItHasNoSales()
    {
        // The customer's trade name, business number and phone are seeded, and it has one purchase
        // (mgu 11) today and no sales.
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code,name,bname,bsaup,tel) VALUES (991551,'명세고객','명세상호','111-22-33333','02-123')");
        await CalrirenDB.ExecuteAsync("DELETE FROM mtig WHERE code=991551");
        await CalrirenDB.ExecuteAsync("INSERT INTO mtig (mgu,mday,no1,code,gs,vat,tgs) VALUES (11,@d,9951,991551,1000,100,1100)", ("@d", Today));
        var vm = new PCallViewModel(_tcp, _app);
        await vm.LoadAsync(991551);

        // The statement's name comes from bname, the trade name, not from name.
        Assert.Equal(("명세상호", "111-22-33333", "02-123"), (vm.Cname, vm.Saup, vm.Tel));
        // Because the customer has no sales, the type starts at index 0 with purchases enabled and
        // sales disabled.
        Assert.Equal((0, true, false), (vm.MguIndex, vm.IsMguPurchaseEnabled, vm.IsMguSalesEnabled));
        // the slips Print reads for the default type: this month's purchases of the customer
        var dt = await vm.GetMtigDataAsync();
        // Only the seeded purchase slip 9951 is returned.
        Assert.Equal([9951], dt.Rows.Cast<System.Data.DataRow>().Select(r => Calriren.CalrirenInt(r["no1"])));
    }

    [Fact]
    public async Task MainLookup_ListsSlipsOfTheCheckedCustomerOnly()
    {
        // Two customers share a name prefix, so the keyword matches both.
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code,name,tel) VALUES (991511,'조회고객가','010-1'),(991512,'조회고객나','010-2')");
        await CalrirenDB.ExecuteAsync("DELETE FROM mtig WHERE code IN (991511,991512)");
        // Three sales slips (mgu 21) and one purchase slip (mgu 11) for today.
        await CalrirenDB.ExecuteAsync(
            "INSERT INTO mtig (mgu,mday,no1,code,gs,vat,tgs,bigo) VALUES " +
            "(21,@d,9901,991511,1000,100,1100,'가1'),(21,@d,9902,991511,2000,200,2200,'가2')," +
            "(21,@d,9903,991512,5000,500,5500,'나1'),(11,@d,9904,991512,700,70,770,'매입')", ("@d", Today));
        var vm = new LookupMainViewModel();
        vm.GereKeyword = "/조회고객";
        await vm.InitializeAsync();

        Assert.Equal(["조회고객가", "조회고객나"], vm.GereList.Select(g => g.Name));
        // The three sales slips are listed and purchase 9904 is not.
        Assert.Equal(3, vm.MatsulList.Count(r => r.GereName.StartsWith("조회고객")));

        var ga = vm.GereList.First(g => g.Code == 991511);
        ga.IsChecked = true;
        // Checking the row and notifying the view model limits the next search to that customer.
        vm.OnGereRowChecked(ga);
        await vm.SearchAsync();
        // Sorted, so that the order the search returns does not matter.
        Assert.Equal(["가1", "가2"], vm.MatsulList.Select(r => r.Bigo).Order());
        // a slip picked while the last one's lines still load lists only its own lines
        await CalrirenDB.ExecuteAsync("DELETE FROM tsan WHERE mgu=21 AND mday=@d AND no1 IN (9901,9902)", ("@d", Today));
        await CalrirenDB.ExecuteAsync("INSERT INTO tsan (mgu,mday,no1,no2,scode,sname) VALUES (21,@d,9901,1,0,'가1품목'),(21,@d,9902,1,0,'가2품목')", ("@d", Today));
        // The first detail load is started but not awaited, so it is still pending when the second
        // one runs.
        var earlier = vm.LoadDetailAsync(1, Today, "9901", "", "");
        await vm.LoadDetailAsync(1, Today, "9902", "", "");
        await earlier;
        // Only the later slip's line remains, so the earlier load neither replaced it nor added
        // its own line.
        Assert.Equal(["가2품목"], vm.DetailItems.Select(d => d.Sname));

        // purchases (mgu 11) only in mode 0
        vm.SelectedMode = 0;
        while (vm.IsBusy) await Task.Delay(20);
        // Waiting until IsBusy clears lets the work started by the mode change finish before this
        // search.
        await vm.SearchAsync();
        // The checked customer has no purchases, so the purchase list stays empty even in mode 0.
        Assert.Empty(vm.MatipList);
    }

    /// <summary>
    /// Runs a scalar query and converts its result with CalrirenInt.
    /// </summary>
    private static async Task<int> CountAsync(string sql, params (string, object?)[] prms)
        => Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(sql, prms));

    [Fact]
    public async Task ProductionSlip_SavedReloadedAndDeleted()
    {
        var vm = new MssgViewModel(_tcp, _conn, _app);
        vm.Jna = "포장 생산";
        var prod = new MssgItem { No1 = 1, Sname = "완제품A", Kug = "10kg", Unit = "EA", Su = 2, Tg = 5000, Tgem = 10000 };
        var cons = new MssgItem { No1 = 1, Sname = "원료B", Kug = "1kg", Unit = "KG", Su = 3, Tg = 1000, Tgem = 3000 };
        // The production slip's line builder is private and static, so it is invoked with a null
        // target.
        var bmp = typeof(MssgViewModel).GetMethod("BuildMguPacket", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Lines(string mgu, MssgItem item) => (string)bmp.Invoke(null,
            [mgu, Today, 0L, Today.Replace("-", ""), 0L, new System.Collections.ObjectModel.ObservableCollection<MssgItem> { item }, "01", "01", vm.Jna])!;
        // the head body Save builds: key 12␒mday␒no1␒0␒0␒com␒cno, then mssg with the totals
        string head = string.Join('\x12', "12", Today, "0", "0", "0", "01", "01") + "\x0E"
            + "insert into mssg (mday,no1,jna,jjna,gss,gsy,gck,bigo)\x0E"
            + string.Join('\x12', "(", Today, "0", vm.Jna, "", "10000", "3000", "7000", "", ")");
        // The head is followed by the production lines under mgu 12 and the consumption lines
        // under mgu 22.
        string packet = string.Join('\x11', "MSSG", "120", "A", head, Lines("12", prod), Lines("22", cons));

        string reply = await ThroughAsync(vm, "A", packet);
        Assert.StartsWith("O:", reply);
        // The head sent number 0, and the reply "O:n" carries the number the server assigned.
        int no1 = int.Parse(reply[2..], CultureInfo.InvariantCulture);
        Assert.True(no1 > 0);

        var back = new MssgViewModel(_tcp, _conn, _app);
        await back.LoadRecordAsync(Today, no1);
        Assert.Equal(("포장 생산", 10000m, 3000m), (back.Jna, back.Gss, back.Gsy));
        Assert.Contains(back.ProductionItems, i => i.Sname == "완제품A" && i.Su == 2 && i.Tg == 5000);
        Assert.Contains(back.ConsumptionItems, i => i.Sname == "원료B" && i.Su == 3);
        // The consumption item is not in the production list, so the reload splits the lines by
        // their mgu.
        Assert.DoesNotContain(back.ProductionItems, i => i.Sname == "원료B");

        // the delete packet of Delete: mday␒no1␒0␒0␒com␒cno
        Assert.StartsWith("O:", await ThroughAsync(back, "D",
            string.Join('\x11', "MSSG", "120", "D", string.Join('\x12', Today, no1, 0, 0, "01", "01"))));
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM mssg WHERE mday=@d AND no1=@n", ("@d", Today), ("@n", no1)));
        // The delete removed the lines of both mgu values along with the head.
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM tsan WHERE mgu IN (12,22) AND mday=@d AND no1=@n", ("@d", Today), ("@n", no1)));
    }

    [Fact]
    public async Task TaxExemptInvoice_SavedWithNextNumberAndReloaded()
    {
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code,name,bsaup) VALUES (991521,'계산서고객','123-45-67890')");
        // Items already holds a first row when the editor is constructed, and the test fills that
        // row in.
        var vm = new SetaViewModel(_tcp, _conn, _app) { Code = 991521, Cname = "계산서고객", Mday = DateTime.Today };
        vm.Items[0].Mm = "12"; vm.Items[0].Sku = "쌀"; vm.Items[0].Su = 2; vm.Items[0].Dan = 15000;
        // Recalculate sets TotalGem to 2 × 15000 = 30000.
        vm.Recalculate();
        Assert.Equal(30000m, vm.TotalGem);

        string reply = await ThroughAsync(vm, "A", Build(vm, "BuildSavePacket", "A"));
        // The invoice book number is the year and month as yyMM, and the reply is "O:" followed by
        // that number, a dash and the serial number.
        string kno = DateTime.Today.ToString("yyMM");
        Assert.StartsWith("O:" + kno + "-", reply);
        // The serial number is the text after the last dash.
        int sno = int.Parse(reply.Split('-')[^1], CultureInfo.InvariantCulture);

        var back = new SetaViewModel(_tcp, _conn, _app);
        await back.LoadRecordAsync(Today, kno, sno);
        Assert.Equal((991521, "쌀", 2m, 30000m), (back.Code, back.Items[0].Sku, back.Items[0].Su, back.TotalGem));

        Assert.StartsWith("O:", await ThroughAsync(back, "D", Build(back, "BuildDeletePacket")));
        // The tax-exempt invoice is stored in tva under mgu 21.
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM tva WHERE mgu=21 AND kno=@k AND sno=@s", ("@k", kno), ("@s", sno)));
    }

    [Fact]
    public async Task TaxInvoice_SavedWithItsVatAndReloaded()
    {
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code,name) VALUES (991522,'세금계산서고객')");
        var vm = new SetgViewModel(_tcp, _conn, _app) { Code = 991522, Cname = "세금계산서고객", Mday = DateTime.Today };
        vm.Items[0].Sku = "비료"; vm.Items[0].Su = 1; vm.Items[0].Dan = 10000;
        vm.Recalculate();
        // One item at 10000 gives a VAT of 1000, which is 10% of the amount.
        Assert.Equal((10000m, 1000m), (vm.TotalGem, vm.TotalVat));

        string reply = await ThroughAsync(vm, "A", Build(vm, "BuildSavePacket", "A"));
        string kno = DateTime.Today.ToString("yyMM");
        Assert.StartsWith("O:" + kno + "-", reply);
        int sno = int.Parse(reply.Split('-')[^1], CultureInfo.InvariantCulture);

        var back = new SetgViewModel(_tcp, _conn, _app);
        await back.LoadRecordAsync(Today, kno, sno);
        Assert.Equal(("비료", 10000m, 1000m), (back.Items[0].Sku, back.TotalGem, back.TotalVat));

        Assert.StartsWith("O:", await ThroughAsync(back, "D", Build(back, "BuildDeletePacket")));
        // The tax invoice is stored in tvat under mgu 21.
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM tvat WHERE mgu=21 AND kno=@k AND sno=@s", ("@k", kno), ("@s", sno)));
    }

    [Fact]
    public async Task InvoiceSearches_ShowNothingToAUserWithoutTheViewRight()
    {
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code,name) VALUES (991523,'조회권한고객')");
        // One invoice of each kind exists for the customer, so empty results can only come from
        // the refused right.
        await CalrirenDB.ExecuteAsync("REPLACE INTO tvat (mgu,kno,sno,mday,code,xgu) VALUES (21,'0101',991523,'2001-01-05',991523,0)");
        await CalrirenDB.ExecuteAsync("REPLACE INTO tva (mgu,kno,sno,mday,code) VALUES (21,'0101',991523,'2001-01-05',991523)");
        // perm_mode base with no granted codes: 세금.조회 is refused
        var perm = new PermissionService(new AppState { PermMode = "base" });

        var tax = new SetgSearchViewModel(new SetgViewModel(_tcp, _conn, _app), perm) { SearchText = "조회권한고객" };
        await tax.SearchAsync();
        // Both searches return no rows even though a matching row exists.
        Assert.Empty(tax.Rows);

        var exempt = new SetaSearchViewModel(new SetaViewModel(_tcp, _conn, _app), perm) { SearchText = "조회권한고객" };
        await exempt.SearchAsync();
        Assert.Empty(exempt.Rows);
    }

    [Fact]
    public async Task WarehouseTransfer_SavedAsReceiptAndIssueAndDeleted()
    {
        var vm = new MsccViewModel(_tcp, _conn) { Cna = "본사→창고2" };
        // The editor is constructed with rows of its own, which are cleared so that only the one
        // item is saved.
        vm.Items.Clear();
        vm.Items.Add(new MsccItem { No1 = 1, Sname = "이동품", Kug = "박스", Unit = "BOX", Su = 4, Tg = 100, Tgem = 400 });
        // Builds the line section for one mgu and warehouse number through the editor's private
        // instance builder.
        string Lines(string mgu, string cno) => Build(vm, "BuildMguPacket", mgu, Today, 0L, Today.Replace("-", ""), 0L, "01", cno, vm.Cna);
        // the head body Save builds: key 15␒mday␒no1␒from com␒from cno␒to com␒to cno, then mscc
        string head = string.Join('\x12', "15", Today, "0", "01", "01", "01", "02") + "\x0E"
            + "insert into mscc (mday,no1,cna,bigo)\x0E" + string.Join('\x12', "(", Today, "0", vm.Cna, "", ")");
        // The same item goes in twice: received under mgu 15 into warehouse 02 and issued under
        // mgu 25 from warehouse 01.
        string packet = string.Join('\x11', "MSCC", "150", "A", head, Lines("15", "02"), Lines("25", "01"));

        string reply = await ThroughAsync(vm, "A", packet);
        Assert.StartsWith("O:", reply);
        // The reply carries the slip number the server assigned.
        int no1 = int.Parse(reply[2..], CultureInfo.InvariantCulture);

        var back = new MsccViewModel(_tcp, _conn);
        await back.LoadRecordAsync(Today, no1);
        Assert.Equal("본사→창고2", back.Cna);
        Assert.Contains(back.Items, i => i.Sname == "이동품" && i.Su == 4);
        // received into warehouse 2 (mgu 15), issued from warehouse 1 (mgu 25)
        Assert.Equal(1, await CountAsync("SELECT COUNT(*) FROM tsan WHERE mgu=15 AND cno=2 AND mday=@d AND no1=@n", ("@d", Today), ("@n", no1)));
        Assert.Equal(1, await CountAsync("SELECT COUNT(*) FROM tsan WHERE mgu=25 AND cno=1 AND mday=@d AND no1=@n", ("@d", Today), ("@n", no1)));

        Assert.StartsWith("O:", await ThroughAsync(back, "D",
            string.Join('\x11', "MSCC", "150", "D", string.Join('\x12', Today, no1, "01", "01", "01", "02"))));
        // The delete also removed the mtig heads of both the receipt and the issue.
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM mtig WHERE mgu IN (15,25) AND mday=@d AND no1=@n", ("@d", Today), ("@n", no1)));
    }

    [Fact]
    public async Task WarehouseTransfer_KeepsTheQuotesOfItsName()
    {
        // The name contains two quote characters.
        var vm = new MsccViewModel(_tcp, _conn) { Cna = "2'' 관 이동" };
        vm.Items.Clear();
        vm.Items.Add(new MsccItem { No1 = 1, Sname = "관", Su = 1, Tg = 100, Tgem = 100 });
        string Lines(string mgu, string cno) => Build(vm, "BuildMguPacket", mgu, Today, 0L, Today.Replace("-", ""), 0L, "01", cno, vm.Cna);
        string head = string.Join('\x12', "15", Today, "0", "01", "01", "01", "02") + "\x0E"
            + "insert into mscc (mday,no1,cna,bigo)\x0E" + string.Join('\x12', "(", Today, "0", vm.Cna.Replace("'", "''"), "", ")");
        string reply = await ThroughAsync(vm, "A", string.Join('\x11', "MSCC", "150", "A", head, Lines("15", "02"), Lines("25", "01")));
        Assert.StartsWith("O:", reply);
        int no1 = int.Parse(reply[2..], CultureInfo.InvariantCulture);

        // The receipt head's note is "입고:" followed by the name with both of its quotes intact.
        Assert.Equal("입고:2'' 관 이동", await CalrirenDB.ScalarAsync("SELECT bigo FROM mtig WHERE mgu=15 AND mday=@d AND no1=@n", ("@d", Today), ("@n", no1)));
        Assert.StartsWith("O:", await ThroughAsync(vm, "D",
            string.Join('\x11', "MSCC", "150", "D", string.Join('\x12', Today, no1, "01", "01", "01", "02"))));
    }

    [Fact]
    public async Task TransferAndProductionSlips_KeepTheDayPickedInTheDatePicker()
    {
        var day = new DateTime(2001, 3, 5);
        await CalrirenDB.ExecuteAsync("DELETE FROM mscc WHERE mday='2001-03-05'");
        await CalrirenDB.ExecuteAsync("DELETE FROM mssg WHERE mday='2001-03-05'");
        // Each editor is given a date other than today through its Mday property.
        var mscc = new MsccViewModel(_tcp, _conn) { Mday = day };
        var mssg = new MssgViewModel(_tcp, _conn, _app) { Mday = day };
        // Polls for at most 100 × 50 ms until both editors report the status "신규", the point at
        // which the date is checked.
        for (int i = 0; i < 100 && (mscc.StatusText != "신규" || mssg.StatusText != "신규"); i++) await Task.Delay(50);
        // After the editors settle, neither has moved its date away from the one set.
        Assert.Equal((day, day), (mscc.Mday, mssg.Mday));
    }

    [Fact]
    public async Task BarcodeLabels_SavedOverThePreviousListAndReloaded()
    {
        await CalrirenDB.ExecuteAsync("REPLACE INTO sang (scode,sname,kug,unit) VALUES (991531,'라벨상품','500g','EA')");
        // Replaces the whole label list with one earlier row, which the save must drop.
        await CalrirenDB.ExecuteAsync("DELETE FROM bar");
        await CalrirenDB.ExecuteAsync("INSERT INTO bar (no1,scode,sname,su,prt) VALUES (1,0,'지난 라벨',1,0)");
        var vm = new BarPrintViewModel(_tcp, _conn);
        // This row gives only a product code, the next row is empty, and the third has a typed
        // name and no code.
        vm.Items.Add(new BarPrintItem { Scode = 991531, Su = 3, Tg = 1500 });
        vm.Items.Add(new BarPrintItem());
        vm.Items.Add(new BarPrintItem { Sname = "직접입력", Su = 1 });

        await vm.SaveCommand.ExecuteAsync(null);
        // The empty row is not saved, which leaves 2 rows.
        Assert.Equal("저장 완료 — 2 행", vm.StatusText);

        var back = new BarPrintViewModel(_tcp, _conn);
        await back.LoadAsync();
        // The coded row's name is filled in from the product table, and the earlier list's row is
        // gone.
        Assert.Equal([("라벨상품", 3m), ("직접입력", 1m)], back.Items.Select(i => (i.Sname, i.Su)));
    }

    [Fact]
    public async Task ProfitStatement_ListsTheCustomersSalesOnly()
    {
        await CalrirenDB.ExecuteAsync("DELETE FROM mtig WHERE code IN (991561,991562)");
        await CalrirenDB.ExecuteAsync("REPLACE INTO mtig (mgu,mday,no1,code,gs,vat,tgs) VALUES " +
            "(21,@d,9961,991561,1000,100,1100),(21,@d,9962,991562,500,50,550)", ("@d", Today));
        var vm = new PCallViewModel(_tcp, _app);
        await vm.LoadAsync(991561);
        var dt = await vm.GetWegatDataAsync();
        // Only the loaded customer's sales slip, 9961, is returned.
        Assert.Equal([9961], dt.Rows.Cast<System.Data.DataRow>().Select(r => Calriren.CalrirenInt(r["no1"])));
    }
}

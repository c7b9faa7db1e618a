/*
 * Exercises the quote and order-form editors end to end. Each test builds a view model, gets its
 * save or delete packet by invoking a private builder through reflection, sends it over the test
 * link and waits for the matching reply. It then reloads the record through LoadRecordAsync or
 * counts rows in the tables directly. A fresh TestLink is started before each fact and disposed
 * after it. A customer row and a product row are seeded under fixed keys with REPLACE, so repeated
 * runs overwrite them. Two facts check the Excel exports of an unsaved quote: the basic sheet
 * layout and a template filled from a mapping file.
 */
using System.Reflection;
using System.Text;
using Alvolio;
using Alvolio.ERP.Services;
using Alvolio.ERP.ViewModels.Doc;
using ClosedXML.Excel;

namespace Alvolio.Tests;

/// <summary>
/// Quotes (KenfViewModel) and order forms (JumuViewModel) against MariaDB and the server stand-in,
/// and the quote's Excel exports. The editors' save and delete commands reference MessageBox, so
/// these tests send the packet the editor builds and read the reply the way its OnTcpPacket does
/// (field 3, split on ␒: [gu, number]); loading goes through the editor's own LoadRecordAsync.
/// </summary>
[Collection("db")]
public class QuoteTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed keys for the seeded customer (gere) and product (sang). The quotes and order forms use
    /// them as their customer code and as the product row's scode.
    /// </summary>
    private const int Code = 991301, Scode = 991301;
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each fact; null! only silences the
    /// nullable warning until then.
    /// </summary>
    private TestLink _link = null!;

    public async Task InitializeAsync()
    {
        _link = await TestLink.StartAsync();
        // REPLACE overwrites a row with the same code left from an earlier run instead of failing
        // on a duplicate key. The bname value is what GereBname must read back after a reload.
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code, name, tel, bname) VALUES (@c, '견적거래처', '02-111-2222', '견적상호')", ("@c", Code));
        await CalrirenDB.ExecuteAsync("REPLACE INTO sang (scode, sname, kug, unit, tg, ig) VALUES (@s, '볼트', 'M10', 'EA', 1500, 900)", ("@s", Scode));
    }

    public async Task DisposeAsync() => await _link.DisposeAsync();

    /// <summary>
    /// Calls a private instance method by name and casts its result to string. Throws if the method
    /// is not found or returns null.
    /// </summary>
    private static string Build<T>(T vm, string method, params object[] args)
        => (string)typeof(T).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args)!;

    /// <summary>Sends the packet; returns the reply's number for an O reply, throws with the message for E.</summary>
    private async Task<long> SendAsync(string packet)
    {
        string cmd = packet[..packet.IndexOf('\u0011')];
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises PacketReceived.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first reply for this command completes the task; TrySetResult ignores later
        // matches instead of throwing.
        void Handler(string p) { if (p.StartsWith(cmd + "\u0011")) tcs.TrySetResult(p); }
        // Subscribing before the send means a fast reply cannot arrive unobserved.
        _link.Tcp.PacketReceived += Handler;
        try
        {
            await _link.Tcp.SendAsync(packet);
            var parts = (await tcs.Task.WaitAsync(TimeSpan.FromSeconds(5))).Split('\u0011');
            // On a non-O reply the assertion fails with field 4 as its message; ElementAtOrDefault
            // gives null when that field is absent.
            Assert.True(parts[2] == "O", parts.ElementAtOrDefault(4));
            return Calriren.CalrirenInt(parts[3].Split('\u0012')[1]);
        }
        finally { _link.Tcp.PacketReceived -= Handler; }
    }

    private static async Task<int> CountAsync(string sql, long key)
        => Calriren.CalrirenInt(await CalrirenDB.ScalarAsync(sql, ("@k", key)));

    /// <summary>A quote with a product row (name from the product master) and a free-text row.</summary>
    private KenfViewModel NewQuote()
    {
        // CodeText links the quote to the seeded customer; Vx 1 selects the computed VAT that the
        // first fact checks.
        var vm = new KenfViewModel(_link.Tcp, _link.Conn, _link.App)
        {
            CodeText = Code.ToString(), Cname = "견적거래처", Kday = new DateTime(2026, 12, 1), Bg2 = "창고 공사", Vx = 1,
        };
        // Product row whose master fields equal its own; 2 × 1500 gives an amount of 3000.
        vm.Items.Add(new KsanItem { No1 = 1, Scode = Scode, Sname = "볼트", Kug = "M10", Unit = "EA", MasterSname = "볼트", MasterKug = "M10", MasterUnit = "EA", Su = 2, Tg = 1500, Ig = 900 });
        // Free-text row without Scode: 1 × 50000 = 50000, so the two rows total 53000.
        vm.Items.Add(new KsanItem { No1 = 2, Sname = "설치비", Su = 1, Tg = 50000 });
        return vm;
    }

    [Fact]
    public async Task Quote_SavedReloadedAndDeleted()
    {
        var vm = NewQuote();
        Assert.Equal(53000m, vm.Gs);
        // Mode "A" with key 0 adds a record; the reply's number is the new kcode.
        long kcode = await SendAsync(Build(vm, "BuildSavePacket", "A", 0L, (long)Code));
        Assert.True(kcode > 0);

        var back = new KenfViewModel(_link.Tcp, _link.Conn, _link.App);
        await back.LoadRecordAsync(kcode);
        Assert.Equal("견적거래처", back.Cname);
        Assert.Equal("견적상호", back.GereBname);
        Assert.Equal("창고 공사", back.Bg2);
        Assert.Equal(new DateTime(2026, 12, 1), back.Kday);
        // With Vx 1, VAT is ten percent of 53000 = 5300, and the total is 53000 + 5300 = 58300.
        Assert.Equal((53000m, 5300m, 58300m), (back.Gs, back.Vat, back.Hap));
        // Keeps only rows with a product code or a name, so any blank row in Items is not counted.
        var rows = back.Items.Where(i => i.Scode > 0 || i.Sname != "").ToList();
        Assert.Equal(2, rows.Count);
        Assert.Equal(("볼트", "M10", 2m, 1500m), (rows[0].Sname, rows[0].Kug, rows[0].Su, rows[0].Tg));
        Assert.Equal(("설치비", 50000m), (rows[1].Sname, rows[1].Tg));

        // an edit (U) replaces the rows; the delete removes head and rows
        back.Items.Remove(rows[1]);
        // Mode "U" with the existing key echoes the same number. Only the 3000 row remains, so
        // kenf.gs drops to 3000.
        Assert.Equal(kcode, await SendAsync(Build(back, "BuildSavePacket", "U", kcode, (long)Code)));
        Assert.Equal(1, await CountAsync("SELECT COUNT(*) FROM ksan WHERE kcode=@k", kcode));
        Assert.Equal(3000m, Calriren.CalrirenDec(await CalrirenDB.ScalarAsync("SELECT gs FROM kenf WHERE kcode=@k", ("@k", kcode))));

        // The delete reply is checked only for its O status; the two counts below confirm that
        // both head and rows are gone.
        await SendAsync(Build(back, "BuildDeletePacket", kcode));
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM kenf WHERE kcode=@k", kcode));
        Assert.Equal(0, await CountAsync("SELECT COUNT(*) FROM ksan WHERE kcode=@k", kcode));
    }

    [Fact]
    public async Task Quote_ManualVatReloaded()
    {
        var vm = NewQuote();
        vm.Vx = 4;      // 수정: the VAT is typed in
        vm.Vat = 5000m;
        long kcode = await SendAsync(Build(vm, "BuildSavePacket", "A", 0L, (long)Code));

        var back = new KenfViewModel(_link.Tcp, _link.Conn, _link.App);
        await back.LoadRecordAsync(kcode);
        // With Vx 4 the typed 5000 is kept rather than recomputed as 5300, so the total is 53000 +
        // 5000 = 58000.
        Assert.Equal((4, 53000m, 5000m, 58000m), (back.Vx, back.Gs, back.Vat, back.Hap));
        await SendAsync(Build(back, "BuildDeletePacket", kcode));
    }

    [Fact]
    public async Task OrderForm_SavedWithDeliveryDateAndReloaded()
    {
        var vm = new JumuViewModel(_link.Tcp, _link.Conn, _link.App)
        {
            CodeText = Code.ToString(), Jday = new DateTime(2026, 12, 2), Uday = new DateTime(2026, 12, 20), Bg2 = "주문 제목", Vx = 2,
        };
        // 10 × 1100 = 11000. With Vx 2, the reload splits that amount into 10000 supply and 1000
        // VAT.
        vm.Items.Add(new JsanItem { No1 = 1, Scode = Scode, Sname = "볼트", MasterSname = "볼트", Su = 10, Tg = 1100 });
        long jcode = await SendAsync(Build(vm, "BuildSavePacket", "A", 0L, (long)Code));

        var back = new JumuViewModel(_link.Tcp, _link.Conn, _link.App);
        await back.LoadRecordAsync(jcode);
        // Cname was never set on the saved model, so the reload must read it from the customer
        // master through the code.
        Assert.Equal((jcode.ToString(), "견적거래처", "주문 제목"), (back.JcodeText, back.Cname, back.Bg2));
        Assert.Equal((new DateTime(2026, 12, 2), new DateTime(2026, 12, 20)), (back.Jday, back.Uday));
        Assert.Equal((10000m, 1000m, 11000m), (back.Gs, back.Vat, back.Hap));   // VAT included
        // Passes only if exactly one row has a product code; blank rows are ignored.
        var row = Assert.Single(back.Items, i => i.Scode > 0);
        Assert.Equal(("볼트", 10m, 1100m), (row.Sname, row.Su, row.Tg));
    }

    [Fact]
    public void QuoteExcel_BasicSheetHoldsHeaderAndRows()
    {
        var vm = NewQuote();
        vm.KcodeText = "77";
        vm.Items.Add(new KsanItem { No1 = 3 });   // the trailing blank row is left out
        // A unique file name per run keeps runs apart; the file is deleted in finally even when an
        // assert fails.
        string path = Path.Combine(Path.GetTempPath(), $"kenf-{Guid.NewGuid():N}.xlsx");
        try
        {
            Assert.Equal(path, new KenfExcelService().ExportBasic(vm, path));
            using var wb = new XLWorkbook(path);
            var ws = wb.Worksheets.First();
            Assert.Equal("77", ws.Cell("B3").GetString());
            Assert.Equal("2026-12-01", ws.Cell("F3").GetString());
            Assert.Equal("견적거래처", ws.Cell("B4").GetString());
            Assert.Equal("창고 공사", ws.Cell("B5").GetString());
            // Item rows start at sheet row 8: name, spec, quantity, unit price and amount, with 2
            // × 1500 = 3000.
            Assert.Equal(("볼트", "M10", 2.0, 1500.0, 3000.0), (ws.Cell("B8").GetString(), ws.Cell("C8").GetString(),
                ws.Cell("E8").GetDouble(), ws.Cell("F8").GetDouble(), ws.Cell("G8").GetDouble()));
            Assert.Equal(("설치비", 50000.0), (ws.Cell("B9").GetString(), ws.Cell("G9").GetDouble()));
            // B10 stays empty because the blank third item is skipped.
            Assert.True(ws.Cell("B10").IsEmpty());
            // Row 13 holds the grand total including VAT: 53000 + 5300 = 58300.
            Assert.Equal(("합계", 58300.0), (ws.Cell("F13").GetString(), ws.Cell("G13").GetDouble()));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void QuoteExcel_TemplateFilledFromMapping()
    {
        // A private folder holds the template workbook, the form list and the mapping, and is
        // removed with its contents in finally.
        string dir = Path.Combine(Path.GetTempPath(), $"kenf-tpl-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        try
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("견적");
                ws.Cell("A1").SetValue("제목");
                ws.Cell("B2").SetValue("거래처");
                ws.Cell("A10").SetValue("합계 footer");
                wb.SaveAs(Path.Combine(dir, "quote.xlsx"));
            }
            // Both text files are written in code page 949, so their Korean keywords must be read
            // the same way for LoadForms and the mapping to match.
            var cp949 = Encoding.GetEncoding(949);
            // A single form line whose last field "1" is read back as IsDefault.
            File.WriteAllText(Path.Combine(dir, "양식종류.txt"), "\"기본\",\"quote.xls\",\"quote.cfg\",\"1\"\r\n", cp949);
            // Two top lines map field 17 into A1 and field 3 into B2. The repeat lines place each
            // item's name in column A starting at row 4, as the asserts on A4 to A6 show.
            File.WriteAllText(Path.Combine(dir, "quote.cfg"),
                "\"@상단@\",\"A1\",\"17\",\"-\",\"0\"\r\n\"@상단@\",\"B2\",\"3\",\"-\",\"0\"\r\n" +
                "\"@반복@\",\"4\",\"8\",\"1\"\r\n\"@반복\",\"A\",\"3\",\"-\",\"\"\r\n", cp949);

            var svc = new KenfExcelTemplateService();
            var form = Assert.Single(svc.LoadForms(dir));
            Assert.True(form.IsDefault);
            var vm = NewQuote();
            vm.GereBname = "견적상호";
            // The inserted row's name starts with @@. The export drops that prefix and makes the
            // cell bold, which pushes the free-text row down to A6.
            vm.Items.Insert(1, new KsanItem { Sname = "@@추가 공사" });
            string path = Path.Combine(dir, "out.xlsx");
            Assert.Equal(path, svc.ExportTemplate(vm, form, dir, path));

            using var outWb = new XLWorkbook(path);
            var o = outWb.Worksheets.First();
            // A1 receives field 17's value in place of the template's own text.
            Assert.Equal("견적서", o.Cell("A1").GetString());
            Assert.Equal("견적상호", o.Cell("B2").GetString());
            Assert.Equal("볼트", o.Cell("A4").GetString());
            Assert.Equal("추가 공사", o.Cell("A5").GetString());
            Assert.True(o.Cell("A5").Style.Font.Bold);
            Assert.Equal("설치비", o.Cell("A6").GetString());
        }
        finally { Directory.Delete(dir, true); }
    }
}

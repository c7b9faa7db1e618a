/*
 * Tests the print library. PrintFormRepository keeps form designs and their items in printform and
 * printform_item. GereCustomerProvider maps a gere row to a CustomerHeader. PrintFormRenderer
 * places grid text along x, and PrintPaginator and DesignerSampleDataSource are exercised in
 * memory. The repository and provider tests are in the db collection and call TestDb.EnsureAsync
 * first; the last three classes use no database. Each repository test first wipes form type X, so
 * its codes, counts and default flag start from empty.
 */
using Alvolio.Windows.WPF.Print;

namespace Alvolio.Tests;

/// <summary>007 print library: form designs on MariaDB, the customer header and page planning.</summary>
[Collection("db")]
public class PrintFormRepositoryTests
{
    private const string Type = "X"; // a form type of the tests' own, so other forms stay untouched

    /// <summary>
    /// Ensures the database is ready, then removes type X's items and forms.
    /// </summary>
    private static async Task ClearAsync()
    {
        await TestDb.EnsureAsync();
        await CalrirenDB.ExecuteAsync("DELETE FROM printform_item WHERE pf_type=@t", ("@t", Type));
        await CalrirenDB.ExecuteAsync("DELETE FROM printform WHERE pf_type=@t", ("@t", Type));
    }

    /// <summary>
    /// The items are listed out of area order (B2, A1, B1), and loading must return them as A1, B1,
    /// B2. The B1 item, with PiGu 92, carries column widths, borders and headers as comma lists.
    /// </summary>
    private static PrintForm NewForm(int code, string name, byte df = 0) => new()
    {
        PfType = Type, PfCode = code, PfName = name, PfAx = 10.5m, PfAy = 40m, PfAc = 12, PfHi = 7m, PfOx = 1, PfDf = df,
        Items =
        {
            new PrintFormItem { PiArea = "B2", PiNo = 2, PiGu = 3, PiXx = 20m, PiSz = 9m, PiW = 30m },
            new PrintFormItem { PiArea = "A1", PiNo = 1, PiGu = 0, PiTxt = "거래명세표", PiSz = 16m, PiBold = 1 },
            new PrintFormItem { PiArea = "B1", PiNo = 1, PiGu = 92, PiXx = 5m, PiYy = 6m, PiX2 = 200m, PiY2 = 90m,
                                PiWi = "20,60,30", PiBs = "1,1,1", PiTxt = "코드,품명,수량" },
        },
    };

    [Fact]
    public async Task SavedFormLoadsBackWithItsItemsInAreaOrder_AndDeletes()
    {
        await ClearAsync();
        // A type with no forms starts its codes at 1.
        Assert.Equal(1, await PrintFormRepository.GetNextPfCodeAsync(Type));

        var saved = await PrintFormRepository.InsertFormAsync(NewForm(1, "기본", df: 1));
        Assert.True(saved.PfId > 0);
        // The next code is the highest stored code plus one.
        Assert.Equal(2, await PrintFormRepository.GetNextPfCodeAsync(Type));

        var form = await PrintFormRepository.LoadDefaultAsync(Type);
        Assert.NotNull(form);
        Assert.Equal(saved.PfId, form!.PfId);
        Assert.Equal(("기본", 10.5m, 12, (byte)1), (form.PfName, form.PfAx, form.PfAc, form.PfDf));
        // A PfDn that was never set loads back as null.
        Assert.Null(form.PfDn);
        Assert.Equal(new[] { "A1", "B1", "B2" }, form.Items.Select(i => i.PiArea));
        var title = form.Items[0];
        Assert.Equal(("거래명세표", 16m, (byte)1), (title.PiTxt, title.PiSz, title.PiBold));
        Assert.Null(title.PiX2); // NULL columns stay null instead of becoming 0
        var grid = form.Items[1];
        Assert.Equal((200m, 90m, "20,60,30"), (grid.PiX2!.Value, grid.PiY2!.Value, grid.PiWi));
        // A PiTxt that was never set also stays null.
        Assert.Null(form.Items[2].PiTxt);
        Assert.Equal(30m, form.Items[2].PiW);

        // The default form is protected; another form deletes together with its items.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PrintFormRepository.DeleteFormAsync(Type, 1));
        // A form that is not the default deletes together with its items, and the default keeps
        // all 3 of its own.
        await PrintFormRepository.InsertFormAsync(NewForm(2, "사본"));
        await PrintFormRepository.DeleteFormAsync(Type, 2);
        Assert.Null(await PrintFormRepository.LoadAsync(Type, 2));
        Assert.Equal("0", await CalrirenDB.ScalarAsync("SELECT COUNT(*) FROM printform_item WHERE pf_type=@t AND pf_code=2", ("@t", Type)));
        Assert.Equal(3, (await PrintFormRepository.LoadAsync(Type, 1))!.Items.Count);
    }

    [Fact]
    public async Task DefaultFlagMovesAndCodeChangeCarriesItems()
    {
        await ClearAsync();
        var a = await PrintFormRepository.InsertFormAsync(NewForm(1, "A", df: 1));
        var b = await PrintFormRepository.InsertFormAsync(NewForm(2, "B"));

        // Flagging B as default through UpdateMetaAsync takes the flag away from A.
        b.PfDf = 1;
        await PrintFormRepository.UpdateMetaAsync(b);
        Assert.Equal("B", (await PrintFormRepository.LoadDefaultAsync(Type))!.PfName);

        // Code 2 is taken by B, so the move throws InvalidOperationException; target code 0 throws
        // ArgumentException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PrintFormRepository.UpdateMetaWithCodeChangeAsync(Type, 1, 2, a));
        await Assert.ThrowsAsync<ArgumentException>(() => PrintFormRepository.UpdateMetaWithCodeChangeAsync(Type, 1, 0, a));
        a.PfName = "A7";
        // a still has PfDf 1 in memory from NewForm, so this update writes the default flag back
        // onto the moved form. The form moves from 1 to 7 together with its three items.
        await PrintFormRepository.UpdateMetaWithCodeChangeAsync(Type, 1, 7, a);
        Assert.Null(await PrintFormRepository.LoadAsync(Type, 1));
        var moved = await PrintFormRepository.LoadAsync(Type, 7);
        Assert.Equal(("A7", 3), (moved!.PfName, moved.Items.Count));
        Assert.Equal(7, (await PrintFormRepository.LoadDefaultAsync(Type))!.PfCode); // a is still flagged default
        // LoadListAsync returns codes in ascending order, 2 then 7.
        Assert.Equal(new[] { 2, 7 }, (await PrintFormRepository.LoadListAsync(Type)).Select(f => f.PfCode));

        // A new form saved as the default takes the flag from the others.
        await PrintFormRepository.InsertFormAsync(NewForm(3, "C", df: 1));
        // Only one type X form carries pf_df 1 after the new default is inserted.
        Assert.Equal("1", await CalrirenDB.ScalarAsync("SELECT COUNT(*) FROM printform WHERE pf_type=@t AND pf_df=1", ("@t", Type)));
        Assert.Equal(3, (await PrintFormRepository.LoadDefaultAsync(Type))!.PfCode);
    }

    [Fact]
    public async Task AddedItemGetsItsIdSoItCanBeEditedAndDeleted()
    {
        await ClearAsync();
        await PrintFormRepository.InsertFormAsync(NewForm(1, "A"));
        // The item has no id until it is inserted.
        var it = new PrintFormItem { PfType = Type, PfCode = 1, PiArea = "C1", PiGu = 0, PiTxt = "합계" };
        // The first item number in the empty area C1 is 1.
        it.PiNo = await PrintFormRepository.GetNextPiNoAsync(Type, 1, "C1");
        Assert.Equal(1, it.PiNo);

        await PrintFormRepository.InsertItemAsync(it);
        // InsertItemAsync writes the new id back onto the object; the update and delete by id
        // below depend on it.
        Assert.True(it.PiId > 0);
        Assert.Equal(2, await PrintFormRepository.GetNextPiNoAsync(Type, 1, "C1"));

        it.PiTxt = "총계";
        await PrintFormRepository.UpdateItemAsync(it);
        Assert.Equal("총계", (await PrintFormRepository.LoadAsync(Type, 1))!.Items.Single(i => i.PiArea == "C1").PiTxt);

        await PrintFormRepository.DeleteItemAsync(it.PiId);
        // Only the three items that NewForm added remain.
        Assert.Equal(3, (await PrintFormRepository.LoadAsync(Type, 1))!.Items.Count);
    }
}

[Collection("db")]
public class GereCustomerProviderTests
{
    [Fact]
    public async Task LoadsTheCustomerHeaderFromGere()
    {
        await TestDb.EnsureAsync();
        // REPLACE INTO rewrites the whole row whatever an earlier run left behind; fax is stored
        // as NULL.
        await CalrirenDB.ExecuteAsync("REPLACE INTO gere (code,name,bsaup,bname,tel,fax,bjuso,but,buj,bdepo) VALUES (@c,'대한농원','123-45-67890','대한농원(인쇄)','02-111-2222',NULL,'서울 중구','도소매','농자재','김대표')",
            ("@c", 987651));
        await CalrirenDB.ExecuteAsync("DELETE FROM gere WHERE code=987652");

        var h = await GereCustomerProvider.LoadAsync(987651);
        // The expected mapping is name to Cname, bname to Boss, bsaup to Bno, bjuso to Juso, but
        // to Bigo, buj to Bigo2 and bdepo to Tname, with the NULL fax becoming an empty string.
        Assert.Equal(new CustomerHeader
        {
            Code = 987651, Cname = "대한농원", Boss = "대한농원(인쇄)", Bno = "123-45-67890", Tel = "02-111-2222",
            Fax = "", Juso = "서울 중구", Bigo = "도소매", Bigo2 = "농자재", Tname = "김대표",
        }, h);
        // A code with no row and code 0 both give null.
        Assert.Null(await GereCustomerProvider.LoadAsync(987652));
        Assert.Null(await GereCustomerProvider.LoadAsync(0));
    }
}

public class PrintFormRendererTests
{
    /// <summary>
    /// Invokes a non-public static method of PrintFormRenderer and casts its result to double.
    /// </summary>
    private static double Call(string name, params object?[] args) => (double)typeof(PrintFormRenderer)
        .GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void GridItemAlignsLeftCentreRightAsTheDialogStoresIt()
    {
        // A 10 mm text in the second column (20 mm + 30 mm), placed as SchemaDrawItem places it: 0 왼쪽, 1 가운데, 2 오른쪽.
        var x = new byte[] { 0, 1, 2 }.Select(cnt => Call("CalcX", Call("CalcAutoX", 1, new[] { 20.0, 30.0 }, cnt), null, cnt, 10.0));
        // Column 1 spans 20 to 50 mm. Left alignment puts the text at 20 + 1 = 21, centre at 20 +
        // (30 − 10) / 2 = 30, and right at 50 − 10 − 1 = 39.
        Assert.Equal(new[] { 21.0, 30.0, 39.0 }, x);
    }
}

public class PrintPaginatorTests
{
    /// <summary>
    /// Rows numbered 1 to 35, so each value equals its position.
    /// </summary>
    private static readonly int[] Rows = Enumerable.Range(1, 35).ToArray();

    [Fact]
    public void EvenPlanSplitsRowsAndNumbersThePages()
    {
        // 35 rows at 15 per page give 15, 15 and 5.
        var pages = PrintPaginator.Plan(Rows, 15);
        Assert.Equal(new[] { 15, 15, 5 }, pages.Select(p => p.Rows.Count));
        Assert.Equal(Enumerable.Range(31, 5), pages[2].Rows);
        // Only the first page has IsFirst and only the last has IsLast; every page carries the
        // total of 3.
        Assert.Equal(new[] { (1, 3, true, false), (2, 3, false, false), (3, 3, false, true) },
            pages.Select(p => (p.PageNo, p.TotalPages, p.IsFirst, p.IsLast)));
    }

    [Fact]
    public void FirstPageCountDiffersFromTheRest()
    {
        // 10 on the first page, then 15, leaves 10 for the third page; 20 then 15 fits exactly on
        // two pages.
        Assert.Equal(new[] { 10, 15, 10 }, PrintPaginator.Plan(Rows, 10, 15).Select(p => p.Rows.Count));
        Assert.Equal(new[] { 20, 15 }, PrintPaginator.Plan(Rows, 20, 15).Select(p => p.Rows.Count));
        // Page 2 starts at row 11, so its sixth row (index 5) is 16.
        Assert.Equal(16, PrintPaginator.Plan(Rows, 10, 15)[1].Rows[5]);
    }

    [Fact]
    public void EmptyInputGivesOneBlankPage_AndNonPositiveCountsThrow()
    {
        // Empty input still yields one page, marked both first and last.
        var one = Assert.Single(PrintPaginator.Plan(Array.Empty<int>(), 36, 44));
        Assert.Equal((0, true, true), (one.Rows.Count, one.IsFirst, one.IsLast));
        // A zero count for either argument throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => PrintPaginator.Plan(Rows, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => PrintPaginator.Plan(Rows, 10, 0));
    }
}

public class DesignerSampleDataSourceTests
{
    [Fact]
    public void SampleRowsFillTheBodyAliasFirst_AndCodeModeShowsCodes()
    {
        // With arguments 12 and 15, RecordCount comes out at 24.
        var ds = new DesignerSampleDataSource(12, 15);
        Assert.Equal(24, ds.RecordCount);
        // PiGu 8 without text gives row 2's default value, 30,000. With SNAME it gives the product
        // name, numbered from 1, so index 2 is 3. Index 24 lies past the data and gives an empty
        // string.
        Assert.Equal("30,000", ds.GetRowValue(new PrintFormItem { PiGu = 8 }, 2));
        Assert.Equal("상품명 3", ds.GetRowValue(new PrintFormItem { PiGu = 8, PiTxt = "SNAME" }, 2));
        Assert.Equal("", ds.GetRowValue(new PrintFormItem { PiGu = 8 }, 24));
        // Transform with code 0 returns the text unchanged.
        Assert.Equal("합계", ds.Transform(0, "합계", 1));

        // In code mode the default constructor gives 21 records. Both the cell value and the
        // transform show the item code as [08].
        var codes = new DesignerSampleDataSource(showCodes: true);
        Assert.Equal((21, "[08]", "[08]"), (codes.RecordCount, codes.GetRowValue(new PrintFormItem { PiGu = 8 }, 0), codes.Transform(8, "", 1)));
    }
}

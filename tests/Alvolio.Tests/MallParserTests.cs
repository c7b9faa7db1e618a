/*
 * Covers two order parsers. The first test builds an order export workbook with ClosedXML in a
 * temp file, runs the parser that ShoppingMallParserFactory returns for ShoppingMall.Coupang on
 * it, and checks order keys, running numbers, shipping fee sums and field mapping. The second test
 * feeds Cafe24ApiParser a JSON order list in which one buyer is null.
 */
using Alvolio.ERP.Services.Parsers;
using ClosedXML.Excel;

namespace Alvolio.Tests;

public class MallParserTests
{
    /// <summary>
    /// A Coupang export as the mall gives it: a header row, then one row per order line. The parser reads it
    /// through ExcelDataReader's AsDataSet (header row kept as data) and numbers the lines within each order.
    /// </summary>
    [Fact]
    public void CoupangExcel_GivesOneOrderRowPerLine_NumberedWithinEachOrder()
    {
        // A unique temp file name keeps runs apart; the finally block deletes the file.
        var path = Path.Combine(Path.GetTempPath(), $"mall-{Guid.NewGuid():N}.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("주문");
            // Row 1 gets a header cell in every column the lines fill. The parser reads it as
            // data, so it must skip that row itself.
            string[] header = { "B", "C", "E", "J", "K", "U", "V", "W", "X", "Y", "Z", "AA" };
            foreach (var col in header) ws.Cell(col + "1").Value = "헤더" + col;
            // Line fills one order line: status in B, order key in C, waybill in E, order time in
            // J, product in K, fees in U and V, quantity in W, price in X, buyer and phone in Y
            // and Z, and receiver in AA.
            void Line(int row, string xkey, string product, double qty, double price, double fee1, double fee2, string buyer)
            {
                ws.Cell($"B{row}").Value = "결제완료";
                ws.Cell($"C{row}").Value = xkey;
                ws.Cell($"E{row}").Value = "WB" + row;
                ws.Cell($"J{row}").Value = new DateTime(2026, 3, 4, 9, 30, 0);
                ws.Cell($"K{row}").Value = product;
                ws.Cell($"U{row}").Value = fee1;
                ws.Cell($"V{row}").Value = fee2;
                ws.Cell($"W{row}").Value = qty;
                ws.Cell($"X{row}").Value = price;
                ws.Cell($"Y{row}").Value = buyer;
                ws.Cell($"Z{row}").Value = "010-1234-5678";
                ws.Cell($"AA{row}").Value = "받는사람" + row;
            }
            // Two lines share order 1001, so they become 1001-01 and 1001-02; order 1002 starts
            // again at -01.
            Line(2, "1001", "사과", 2, 15000, 3000, 500, "김가");
            Line(3, "1001", "배", 1, 20000, 0, 0, "김가");
            Line(4, "1002", "감", 5, 1000, 2500, 0, "이가");
            wb.SaveAs(path);
        }
        try
        {
            var rows = ShoppingMallParserFactory.Create(ShoppingMall.Coupang).Parse(path);

            Assert.Equal(new[] { "1001-01", "1001-02", "1002-01" }, rows.Select(r => r.Okey));
            Assert.Equal(new[] { "1001", "1001", "1002" }, rows.Select(r => r.Xkey));
            // No counts across all rows, not within each order.
            Assert.Equal(new[] { 1, 2, 3 }, rows.Select(r => r.No));
            var first = rows[0];
            Assert.Equal("사과", first.OrderProductName);
            Assert.Equal(2m, first.Su);
            Assert.Equal(15000m, first.Tg);
            // ShipFee is the sum of U and V: 3000 + 500 = 3500.
            Assert.Equal(3500m, first.ShipFee);
            // The order time is written as date, hours and minutes, without seconds.
            Assert.Equal("2026-03-04 09:30", first.Jdate);
            Assert.Equal("김가", first.Jname);
            Assert.Equal("받는사람2", first.Bname);
            Assert.Equal("WB2", first.Bno);
            Assert.Equal("결제완료", first.Ogu1);
            Assert.Equal(("감", 5m, "이가"), (rows[2].OrderProductName, rows[2].Su, rows[2].Jname));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Cafe24Json_OrderWithNullBuyerStillGivesItsRows()
    {
        var rows = new Cafe24ApiParser().ParseJson("""
            {"orders":[{"order_id":"A1","buyer":null,"items":[{"product_name":"사과","quantity":2}]},
                       {"order_id":"A2","buyer":{"cellphone":"010-1111-2222"},"items":[{"product_name":"배","quantity":1}]}]}
            """);

        // Okey is order_id, an underscore and the item's number in three digits.
        Assert.Equal(new[] { "A1_001", "A2_001" }, rows.Select(r => r.Okey));
        // A null buyer gives an empty Jtel and does not skip the order.
        Assert.Equal(("", "010-1111-2222"), (rows[0].Jtel, rows[1].Jtel));
    }
}

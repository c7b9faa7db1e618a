/*
 * One warehouse row of the stock popup (StorageStockViewModel): warehouse number and name, stock,
 * note, and the cjj/cbg columns of sangc. Shown with generated columns.
 */
namespace Alvolio.ERP.Models;

public sealed class StorageStockRow(int cno, string name, decimal jg, string bo, decimal jj, string bg)
{
    public int Cno { get; } = cno;
    public string Name { get; } = name;
    public decimal Jg { get; } = jg;
    public string Bo { get; } = bo;
    public decimal Jj { get; } = jj;
    public string Bg { get; } = bg;
}

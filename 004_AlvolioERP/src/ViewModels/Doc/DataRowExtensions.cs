using System.Data;

namespace Alvolio.ERP.ViewModels.Doc;

// DataRow 컬럼 값을 형식별로 안전하게 읽는 확장 메서드.
internal static class DataRowExtensions
{
  // NULL/없는 값은 "" 으로 돌린다.
  public static string S(this DataRow r, string col)
  {
    if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value)
      return "";
    return r[col].ToString()!;
  }

  public static int I(this DataRow r, string col)
  {
    if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value)
      return 0;
    return Convert.ToInt32(r[col]);
  }

  public static decimal D(this DataRow r, string col)
  {
    if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value)
      return 0m;
    return Calriren.CalrirenDec(r[col]);
  }

  public static int? IntOrNull(this DataRow r, string col)
  {
    if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value)
      return null;
    return Convert.ToInt32(r[col]);
  }

  public static long? LongOrNull(this DataRow r, string col)
  {
    if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value)
      return null;
    return Convert.ToInt64(r[col]);
  }
}

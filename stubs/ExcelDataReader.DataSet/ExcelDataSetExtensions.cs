// Stand-in for ExcelDataReader.DataSet (AsDataSet and its configuration), which the NuGet registry here does not serve.
using System.Data;

namespace ExcelDataReader;

/// <summary>Settings for one sheet's table.</summary>
public class ExcelDataTableConfiguration
{
    /// <summary>When true the sheet's first row names the columns and is not added as data.</summary>
    public bool UseHeaderRow { get; set; }
}

/// <summary>Settings for the whole workbook.</summary>
public class ExcelDataSetConfiguration
{
    /// <summary>Asked once per sheet, with the reader positioned on that sheet; null means defaults.</summary>
    public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
}

public static class ExcelDataReaderExtensions
{
    /// <summary>Reads every sheet, from the first, into a DataTable named after the sheet.</summary>
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
    {
        reader.Reset();
        var ds = new DataSet();
        do
        {
            var cfg = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
            var table = new DataTable(reader.Name ?? "");
            bool header = cfg.UseHeaderRow;
            while (reader.Read())
            {
                int n = reader.FieldCount;
                if (header)
                {
                    for (int i = 0; i < n; i++)
                        AddColumn(table, reader.GetValue(i)?.ToString() is { Length: > 0 } name ? name : "Column" + i);
                    header = false;
                    continue;
                }
                while (table.Columns.Count < n) AddColumn(table, "Column" + table.Columns.Count);
                var values = new object[table.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                    values[i] = i < n ? reader.GetValue(i) ?? DBNull.Value : DBNull.Value;
                table.Rows.Add(values);
            }
            if (!ds.Tables.Contains(table.TableName)) ds.Tables.Add(table);
            else { table.TableName += "_" + ds.Tables.Count; ds.Tables.Add(table); }
        } while (reader.NextResult());
        return ds;
    }

    // A repeated header text gets a number so that every column keeps a unique name.
    private static void AddColumn(DataTable table, string name)
    {
        string unique = name;
        for (int k = 1; table.Columns.Contains(unique); k++) unique = name + "_" + k;
        table.Columns.Add(unique, typeof(object));
    }
}

/*
 * Builds, at run time, the column layout of a read-only partner-by-month grid and wires its
 * interactions to a report view model. Whenever a view model is attached, the page loads, or the
 * view model raises a change of RowsView, a column rebuild is queued on the dispatcher; it does
 * nothing until the DataGrid's own Loaded handler has cached the grid. Selecting or
 * double-clicking a partner cell works out the partner code and, from the column, the month
 * header, then asks the view model to load the detail. The toolbar handlers read the same RowsView
 * and MonthHeaders to export a renamed copy of the table to a workbook, to build a
 * two-series-per-partner trend chart, and to render a print document for preview.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alvolio.ERP.ViewModels.Report;
using Alvolio.ERP.Views.Common;

namespace Alvolio.ERP.Views.Report;

public partial class TsangReportPage : System.Windows.Controls.UserControl
{
    // DataGrid 직접 참조 (Loaded 시 캐시)
    private DataGrid? _pivotGrid;
    // 현재 표시 중인 상세 키 (code+month) — 중복 로드 방지
    private string? _lastDetailKey;

    // SelectedCellsChanged + DoubleClick → 상세 비동기 로드
    private async void PivotGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        // Runs on every move of the current cell, because the grid selects by cell. It loads
        // detail only while the detail toggle is on, and only after the grid reference has been
        // cached.
        if (DataContext is not TsangReportViewModel vm) return;
        if (_pivotGrid == null) return;
        if (!vm.ShowDetail) return; // 상세 토글 OFF면 무시
        var cell = _pivotGrid.CurrentCell;
        if (cell.Item is not DataRowView drv) return;
        // The index is taken in the underlying DataTable, not in the view, so the total row is
        // recognised by being the table's first row even when the view is sorted.
        if (drv.Row.Table.Rows.IndexOf(drv.Row) == 0) return; // Sum 행은 첫 행
        long code = 0; string name = "";
        // A missing column or a DBNull value makes the conversion throw. The catch leaves code at
        // zero, so the check below ends the handler without loading anything.
        try { code = Convert.ToInt64(drv["code"]); } catch { }
        try { name = drv["name"]?.ToString() ?? ""; } catch { }
        if (code <= 0) return;
        string? month = null;
        var col = cell.Column;
        // Month columns carry their 1-based month in MonthIndex, so a cell in month 3 maps to
        // MonthHeaders[2]. Any other column, such as code, name, carried-over or current balance,
        // leaves month null, and null is passed on as it is.
        if (col is MonthDataGridColumn gcol)
        {
            int m = gcol.MonthIndex;
            if (m >= 1 && m <= 12 && m - 1 < vm.MonthHeaders.Length)
                month = vm.MonthHeaders[m - 1];
        }
        else if (col is DataGridTextColumn tcol)
        {
            // For plain text columns the month comes from the binding path instead. A path such as
            // "ig7" yields the digits after the two-letter prefix, 7, and so MonthHeaders[6]. A
            // path that does not parse, or falls outside 1 to 12, leaves month null.
            var bind = (tcol.Binding as System.Windows.Data.Binding)?.Path?.Path;
            if (!string.IsNullOrEmpty(bind) && (bind.StartsWith("gs") || bind.StartsWith("ig")))
            {
                if (int.TryParse(bind.AsSpan(2), out int m) && m >= 1 && m <= 12 && m - 1 < vm.MonthHeaders.Length)
                    month = vm.MonthHeaders[m - 1];
            }
        }
        // The key joins code and month, for example "1024|" followed by the header, or just
        // "1024|" when there is no month. A move that yields the same key as the last load does
        // nothing, so stepping between non-month columns of one partner triggers no reload.
        string key = $"{code}|{month}";
        if (key == _lastDetailKey) return;
        // The key is stored before the await, so a repeat with the same key that arrives while the
        // load is still running is ignored.
        _lastDetailKey = key;
        await vm.LoadDetailAsync(code, name, month);
    }

    private async void PivotGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click turns the detail toggle on and always loads. It never reads or updates the
        // last-key field, so it can reload a cell that the selection handler has already loaded.
        if (DataContext is not TsangReportViewModel vm) return;
        if (_pivotGrid == null) return;
        if (!vm.ShowDetail) vm.ShowDetail = true;
        var cell = _pivotGrid.CurrentCell;
        if (cell.Item is not DataRowView drv) return;
        // Uses the same first-table-row exclusion and the same code and month resolution as the
        // selection handler; a change to one should be matched in the other.
        if (drv.Row.Table.Rows.IndexOf(drv.Row) == 0) return;
        long code = 0; string name = "";
        try { code = Convert.ToInt64(drv["code"]); } catch { }
        try { name = drv["name"]?.ToString() ?? ""; } catch { }
        if (code <= 0) return;
        string? monthHeader = null;
        var col = cell.Column;
        if (col is MonthDataGridColumn gcol)
        {
            int m = gcol.MonthIndex;
            if (m >= 1 && m <= 12 && m - 1 < vm.MonthHeaders.Length)
                monthHeader = vm.MonthHeaders[m - 1];
        }
        else if (col is DataGridTextColumn tcol)
        {
            var bind = (tcol.Binding as System.Windows.Data.Binding)?.Path?.Path;
            if (!string.IsNullOrEmpty(bind) && (bind.StartsWith("gs") || bind.StartsWith("ig")))
            {
                if (int.TryParse(bind.AsSpan(2), out int m) && m >= 1 && m <= 12 && m - 1 < vm.MonthHeaders.Length)
                    monthHeader = vm.MonthHeaders[m - 1];
            }
        }
        await vm.LoadDetailAsync(code, name, monthHeader);
    }

    public TsangReportPage()
    {
        InitializeComponent();
        // Column building depends on three moments: a view model being attached, the page loading,
        // and RowsView changing. All three are hooked here.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;

        // F9 → 인쇄 미리보기
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels down from the page, so F9 pressed anywhere inside it,
            // including in the grid, opens the print flow. Setting Handled stops further
            // processing of the key.
            if (e.Key == System.Windows.Input.Key.F9)
            {
                Print_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Queued at Background priority, so the rebuild runs after pending layout work, by which
        // point the grid's Loaded handler has had its chance to cache the grid. If RowsView is
        // still null here, the property-change handler builds the columns later.
        if (DataContext is TsangReportViewModel vm && vm.RowsView != null)
        {
            // 첫 Loaded/DataContext 시점 — 다음 Dispatcher cycle 에 빌드
            Dispatcher.BeginInvoke(RebuildPivotColumns, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops a replaced one from still triggering rebuilds on this
        // page, and it prevents double subscriptions.
        if (e.OldValue is INotifyPropertyChanged oldVm)
            oldVm.PropertyChanged -= Vm_PropertyChanged;
        if (e.NewValue is INotifyPropertyChanged newVm)
            newVm.PropertyChanged += Vm_PropertyChanged;

        // DataContext 가 풀 ViewModel 로 바뀌는 순간엔 RowsView 가 아직 null 일 수 있음.
        // RowsView 가 이미 채워져 있으면 (드문 케이스) 즉시, 아니면 Vm_PropertyChanged 에서 처리.
        if (e.NewValue is TsangReportViewModel vm && vm.RowsView != null)
        {
            Dispatcher.BeginInvoke(RebuildPivotColumns, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a RowsView change triggers a rebuild. MonthHeaders and IsPurchase are read when the
        // queued rebuild actually runs, so they must hold their new values by then for the new
        // labels to appear.
        if (e.PropertyName == nameof(TsangReportViewModel.RowsView))
        {
            Dispatcher.BeginInvoke(RebuildPivotColumns, System.Windows.Threading.DispatcherPriority.DataBind);
        }
    }

    private void PivotGrid_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // The grid has no x:Name, so this handler is the only place its reference is captured. The
        // rebuild, the cell handlers and the chart all do nothing until it has run.
        _pivotGrid = (DataGrid)sender;
    }

    private void RebuildPivotColumns()
    {
        if (DataContext is not TsangReportViewModel vm) return;
        if (_pivotGrid == null) return; // PivotGrid_Loaded 가 캐시
        // Columns are cleared before the RowsView check, so a null RowsView leaves the grid with
        // no columns rather than with stale ones.
        _pivotGrid.Columns.Clear();
        if (vm.RowsView == null) return;

        string gsLabel = vm.IsPurchase ? "매입액" : "매출액";
        string igLabel = vm.IsPurchase ? "지급액" : "입금액";

        // 거래처코드
        _pivotGrid.Columns.Add(NumCol("코드", "code", 60, isNum: false, centerText: true));
        _pivotGrid.Columns.Add(TextCol("거래처명", "name", 180, frozen: true));
        // Freezes the first two columns added, code and name, so they stay visible while the month
        // columns scroll horizontally.
        _pivotGrid.FrozenColumnCount = 2;
        _pivotGrid.Columns.Add(NumCol("이월금액", "jms", 100));

        // Twelve month columns are always built. A MonthHeaders array shorter than twelve gives
        // blank header text for the missing months. Odd months get the alternate background, so
        // months 1, 3, 5 and so on are shaded.
        for (int m = 1; m <= 12; m++)
        {
            string ym = (m - 1) < vm.MonthHeaders.Length ? vm.MonthHeaders[m - 1] : "";
            _pivotGrid.Columns.Add(MonthGroupCol(ym,
                m,
                gsLabel, igLabel, 180, m % 2 == 1));
        }

        _pivotGrid.Columns.Add(NumCol("현잔액", "hms", 110));
    }

    // ── 셀 factory ──────────────────────────────────────────────────
    private static DataGridTextColumn TextCol(string hdr, string path, double w, bool frozen = false)
        => new DataGridTextColumn { Header = hdr, Binding = new System.Windows.Data.Binding(path), Width = new DataGridLength(w) };

    private static DataGridTextColumn NumCol(string hdr, string path, double w,
        bool isNum = true, bool centerText = false, bool altBg = false,
        string? pairTop = null, string? pairBot = null, bool mergeLeft = false, bool mergeRight = false)
    {
        // For numeric columns the converter runs before StringFormat. A value of 1234567 shows as
        // 1,234,567, while null or DBNull becomes an empty string that the format leaves blank.
        var c = new DataGridTextColumn
        {
            Header = hdr,
            Binding = isNum
                ? new System.Windows.Data.Binding(path) { StringFormat = "#,##0", Converter = NumberDbNullConverter.Instance }
                : new System.Windows.Data.Binding(path),
            Width = new DataGridLength(w),
        };

        // ── 헤더 스타일 ──────────────────────────────────────
        if (pairTop != null && pairBot != null)
        {
            // 두 행 스택: 상단 Bold + 하단 SemiBold, 사이 1px 구분선
            var grid = new System.Windows.Controls.Grid();
            // The two-row header is built only when both texts are given. The separator shares row
            // 0 with the top text and sits at its bottom edge, so it draws under the top line
            // without needing a row of its own.
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            var tbTop = new System.Windows.Controls.TextBlock
            {
                Text = pairTop,
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 2)
            };
            var sep = new System.Windows.Controls.Border
            {
                Height = 1,
                Background = System.Windows.Application.Current.TryFindResource("ErpTheme.SeparatorLight") as System.Windows.Media.SolidColorBrush
                        ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
                Margin = new System.Windows.Thickness(2, 0, 2, 2),
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom
            };
            var tbBot = new System.Windows.Controls.TextBlock
            {
                Text = pairBot,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            System.Windows.Controls.Grid.SetRow(tbTop, 0);
            System.Windows.Controls.Grid.SetRow(sep, 0);
            System.Windows.Controls.Grid.SetRow(tbBot, 1);
            grid.Children.Add(tbTop);
            grid.Children.Add(sep);
            grid.Children.Add(tbBot);
            c.Header = grid;

            // The header style is based on the application's ErpGridHeader resource, so only the
            // border thickness changes. The right border is dropped when mergeRight is set, and
            // the bottom border is always 1.
            var hdrStyle = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
                System.Windows.Application.Current.TryFindResource("ErpGridHeader") as System.Windows.Style);
            var thk = new System.Windows.Thickness(
                mergeLeft ? 0 : 0,
                0,
                mergeRight ? 0 : 1,
                1);
            hdrStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderThicknessProperty, thk));
            c.HeaderStyle = hdrStyle;
        }

        // ── 셀 스타일 ──────────────────────────────────────
        Style cellStyle = new Style(typeof(TextBlock));
        // ElementStyle targets the TextBlock inside each cell. Numbers are right-aligned; other
        // values are centred when centerText is set and left-aligned otherwise.
        cellStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty,
            isNum ? System.Windows.HorizontalAlignment.Right
                  : centerText ? System.Windows.HorizontalAlignment.Center
                  : System.Windows.HorizontalAlignment.Left));
        c.ElementStyle = cellStyle;

        if (altBg)
        {
            // This cell style is based on ErpGridCell, so the other cell settings are kept. If the
            // theme brush resource is missing, a fixed brush is used instead; the separators use
            // the same fallback pattern.
            var cellAltStyle = new System.Windows.Style(typeof(System.Windows.Controls.DataGridCell),
                System.Windows.Application.Current.TryFindResource("ErpGridCell") as System.Windows.Style);
            cellAltStyle.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty,
                System.Windows.Application.Current.TryFindResource("ErpTheme.SpecialAltBg") as System.Windows.Media.SolidColorBrush
                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xF2, 0xE0))));
            c.CellStyle = cellAltStyle;
        }
        return c;
    }

    // ── MonthDataGridColumn 확장 (월 컬럼 셀 선택 식별용) ──
    private class MonthDataGridColumn : System.Windows.Controls.DataGridTemplateColumn
    {
        /// <summary>
        /// Template columns have no binding path to read, so this property is what lets the cell
        /// handlers map a clicked month column back to its month.
        /// </summary>
        public int MonthIndex { get; set; }
    }
    private static MonthDataGridColumn MonthGroupCol(string ym, int month,
        string gsLabel, string igLabel, double width, bool altBg)
    {
        var col = new MonthDataGridColumn
        {
            Width = new DataGridLength(width),
            MonthIndex = month
        };

        // ── 헤더: 1행 년월, 2행 [gsLabel | igLabel] ──
        var headerGrid = new System.Windows.Controls.Grid();
        // The header is a 2x2 grid. Row 0 holds the year-month text spanning both columns, with a
        // separator along its bottom edge. Row 1 holds the sales or purchase label on the left and
        // the receipt or payment label on the right.
        headerGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        headerGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());

        var tbYm = new System.Windows.Controls.TextBlock
        {
            Text = ym,
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 0, 2)
        };
        System.Windows.Controls.Grid.SetRow(tbYm, 0);
        System.Windows.Controls.Grid.SetColumnSpan(tbYm, 2);

        var sep = new System.Windows.Controls.Border
        {
            Height = 1,
            Background = System.Windows.Application.Current.TryFindResource("ErpTheme.SeparatorLight") as System.Windows.Media.SolidColorBrush
                        ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new System.Windows.Thickness(2, 0, 2, 2)
        };
        System.Windows.Controls.Grid.SetRow(sep, 0);
        System.Windows.Controls.Grid.SetColumnSpan(sep, 2);

        // 좌측 셀 = gs — 우측에 옅은 보더로 그룹 구분
        var tbGs = new System.Windows.Controls.TextBlock
        {
            Text = gsLabel,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // The left label is wrapped in a Border so that its right edge draws the divider between
        // the two halves of the month header.
        var gsBorder = new System.Windows.Controls.Border
        {
            Child = tbGs,
            BorderBrush = System.Windows.Application.Current.TryFindResource("ErpTheme.SeparatorBorder") as System.Windows.Media.SolidColorBrush
                          ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new System.Windows.Thickness(0, 0, 1, 0)
        };
        System.Windows.Controls.Grid.SetRow(gsBorder, 1);
        System.Windows.Controls.Grid.SetColumn(gsBorder, 0);
        var tbIg = new System.Windows.Controls.TextBlock
        {
            Text = igLabel,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        System.Windows.Controls.Grid.SetRow(tbIg, 1);
        System.Windows.Controls.Grid.SetColumn(tbIg, 1);

        headerGrid.Children.Add(tbYm);
        headerGrid.Children.Add(sep);
        headerGrid.Children.Add(gsBorder);
        headerGrid.Children.Add(tbIg);
        col.Header = headerGrid;

        // ── 셀 DataTemplate: 2개 열, 오른쪽 정렬 ──
        string fmt = $@"<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition/>
                        <ColumnDefinition/>
                    </Grid.ColumnDefinitions>
                    <Border Grid.Column='0' BorderBrush='#44888888' BorderThickness='0,0,1,0'>
                        <TextBlock Text=`{{Binding gs{month}, StringFormat=\{{0:N0\}}}}`
                                   HorizontalAlignment='Right' VerticalAlignment='Center'
                                   Margin='2,0,4,0'/>
                    </Border>
                    <TextBlock Grid.Column='1' Text=`{{Binding ig{month}, StringFormat=\{{0:N0\}}}}`
                               HorizontalAlignment='Right' VerticalAlignment='Center'
                               Margin='2,0,4,0'/>
                </Grid>
            </DataTemplate>";
        // Every backtick in the text becomes a double quote here, so the binding attributes are
        // quoted when parsed. For month 4 the bindings become gs4 and ig4, each shown with N0
        // grouping. Doubled braces in the source become single braces, and the backslashes keep
        // the format braces from being read as markup.
        fmt = fmt.Replace('`', '"');
        // XamlReader.Parse needs the presentation xmlns on the root element, which is why the
        // template text declares it. The template's data context is the row's DataRowView, so gsN
        // and igN resolve to that row's columns.
        col.CellTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(fmt);

        if (altBg)
        {
            var cellStyle2 = new System.Windows.Style(typeof(System.Windows.Controls.DataGridCell),
                System.Windows.Application.Current.TryFindResource("ErpGridCell") as System.Windows.Style);
            cellStyle2.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty,
                System.Windows.Application.Current.TryFindResource("ErpTheme.SpecialAltBg") as System.Windows.Media.SolidColorBrush
                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xF2, 0xE0))));
            col.CellStyle = cellStyle2;
        }
        return col;
    }
    private void BtnOrient_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The dock host below the grid owns the orientation and floating state; these buttons only
        // forward to it.
        DockHost.ToggleOrient();
    }

    private void BtnFloat_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DockHost.ToggleFloat();
    }

    private void Excel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not TsangReportViewModel vm) return;
        // Export needs a view that is backed by a table, because the export works on the DataTable
        // rather than on the view.
        if (vm.RowsView == null || vm.RowsView.Table == null)
        {
            System.Windows.MessageBox.Show("먼저 조회 후 저장하세요.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The default file name carries the purchase or sales word and the base date in yyyyMMdd
        // form.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter   = "Excel 통합 문서 (*.xlsx)|*.xlsx",
            FileName = $"거래실적_{(vm.IsPurchase ? "매입" : "매출")}_{vm.BaseDate:yyyyMMdd}.xlsx"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // DataTable 복사본을 만들어 월별 컬럼(gsN/igN) 을 표시용 명칭(예: 2025-01 매출액) 으로 바꿔 export
            var src = vm.RowsView.Table;
            // Renaming happens on a copy, so the bound table keeps the code, name, gsN and igN
            // names that the grid bindings, the cell handlers and the chart rely on.
            var copy = src.Copy();
            string gsLabel = vm.IsPurchase ? "매입액" : "매출액";
            string igLabel = vm.IsPurchase ? "지급액" : "입금액";
            if (copy.Columns.Contains("code")) copy.Columns["code"]!.ColumnName = "코드";
            if (copy.Columns.Contains("name")) copy.Columns["name"]!.ColumnName = "거래처명";
            if (copy.Columns.Contains("jms"))  copy.Columns["jms"]!.ColumnName  = "이월금액";
            if (copy.Columns.Contains("hms"))  copy.Columns["hms"]!.ColumnName  = "현잔액";
            for (int m = 1; m <= 12; m++)
            {
                // For example, gs1 becomes month 1's header, a space and the amount label. Months
                // beyond a short MonthHeaders array get names that start with a space; two of them
                // would collide, and the rename throws DuplicateNameException, which the catch
                // reports as a failed save.
                string ym = (m - 1) < vm.MonthHeaders.Length ? vm.MonthHeaders[m - 1] : "";
                if (copy.Columns.Contains($"gs{m}")) copy.Columns[$"gs{m}"]!.ColumnName = $"{ym} {gsLabel}";
                if (copy.Columns.Contains($"ig{m}")) copy.Columns[$"ig{m}"]!.ColumnName  = $"{ym} {igLabel}";
            }
            using var wb = new ClosedXML.Excel.XLWorkbook();
            var ws = wb.AddWorksheet("거래실적");
            // InsertTable writes the column names as a header row at A1 and formats the range as a
            // workbook table named T. The using declaration disposes the workbook after SaveAs.
            ws.Cell(1, 1).InsertTable(copy, "T", true);
            wb.SaveAs(dlg.FileName);
            System.Windows.MessageBox.Show("저장되었습니다.\n" + dlg.FileName, "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from renaming, building or saving ends here as a message, and the page
            // itself is left unchanged.
            System.Windows.MessageBox.Show("Excel 저장 실패: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Chart_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not TsangReportViewModel vm) return;
        if (_pivotGrid == null) return;

        // 선택된 행 수집 — _pivotGrid.SelectedCells 로부터 DataRowView 추출 (중복 제거 + Sum 제외)
        var rows = _pivotGrid.SelectedCells
            .Select(c => c.Item as DataRowView)
            .Where(drv => drv != null)
            .DistinctBy(drv => drv!.Row)
            .Where(drv => drv!["name"]?.ToString() != "[합계]")
            .Select(drv => drv!)
            .ToList();

        // Because selection is by cell, several cells of one row count once through DistinctBy.
        // The total row is excluded by its name text here, not by its table position as in the
        // detail handlers.
        if (rows.Count == 0)
        {
            MessageBox.Show("차트로 표시할 거래처 행을 선택하세요.", "안내", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 월 x축
        var labels = vm.MonthHeaders;

        // 거래처별 시리즈 (매출·입금 또는 매입·지급 2개씩)
        var series = new List<Alvolio.ERP.Models.Charts.TrendSeries>();
        // Each selected partner adds two series on the primary axis, amounts and receipts or
        // payments. Three partners therefore give six lines over the month labels, and no
        // secondary axis is used.
        var gsKey = vm.IsPurchase ? "매입" : "매출";
        var igKey = vm.IsPurchase ? "지급" : "입금";
        var chartTitle = vm.IsPurchase ? "매입실적" : "매출실적";
        foreach (DataRowView row in rows)
        {
            string name = row["name"]?.ToString() ?? "?";
            series.Add(new Alvolio.ERP.Models.Charts.TrendSeries
            {
                Name = $"[{gsKey}] {name}",
                Values = ExtractGs(row),
                AxisKind = Alvolio.ERP.Models.Charts.TrendAxisKind.Primary
            });
            series.Add(new Alvolio.ERP.Models.Charts.TrendSeries
            {
                Name = $"[{igKey}] {name}",
                Values = ExtractIg(row),
                AxisKind = Alvolio.ERP.Models.Charts.TrendAxisKind.Primary
            });
        }

        var ds = new Alvolio.ERP.Models.Charts.TrendDataSource
        {
            Title = $"{chartTitle} 차트 ({rows.Count}개 거래처 × 12개월)",
            XAxisTitle = "",
            YAxisTitle = "금액",
            Y2AxisTitle = null,
            Labels = labels,
            Series = series
        };

        var owner = System.Windows.Window.GetWindow(this);
        Alvolio.ERP.Views.Charts.TrendWindow.ShowFor(owner, ds);
    }

    /// <summary>
    /// Always returns twelve values, gs1 to gs12, whatever the length of MonthHeaders. A missing
    /// column, DBNull or a non-numeric value becomes 0, so a gap plots as zero rather than stopping
    /// the chart.
    /// </summary>
    private static decimal[] ExtractGs(DataRowView row)
    {
        return Enumerable.Range(1, 12).Select(m =>
        {
            try { return Convert.ToDecimal(row[$"gs{m}"]); } catch { return 0m; }
        }).ToArray();
    }

    /// <summary>
    /// Same rule as the amounts, for ig1 to ig12: always twelve values, and 0 for anything that
    /// does not convert.
    /// </summary>
    private static decimal[] ExtractIg(DataRowView row)
    {
        return Enumerable.Range(1, 12).Select(m =>
        {
            try { return Convert.ToDecimal(row[$"ig{m}"]); } catch { return 0m; }
        }).ToArray();
    }

    private void Print_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not TsangReportViewModel vm) return;
        // Printing needs at least one row in the view, which is a stricter test than the export's
        // check for a table.
        if (vm.RowsView == null || vm.RowsView.Count == 0)
        {
            System.Windows.MessageBox.Show("먼저 조회를 실행하세요.", "인쇄",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 기간 문자열
        string firstMonth = vm.MonthHeaders.Length > 9  ? vm.MonthHeaders[9]  : "";
        // The period text takes the tenth and twelfth headers, so with twelve headers it spans the
        // last three months as "tenth ~ twelfth". With fewer headers, one or both sides of the
        // tilde are left blank.
        string lastMonth  = vm.MonthHeaders.Length > 11 ? vm.MonthHeaders[11] : "";
        string periodStr  = $"{firstMonth} ~ {lastMonth}";

        var dlg = new Alvolio.ERP.Views.Dialogs.TsangPrintOptionDialog(periodStr)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        // Cancelling the options dialog stops the flow before anything is rendered.
        if (dlg.ShowDialog() != true) return;

        // The document is rendered from the current rows, headers, purchase flag, dialog options
        // and base date. Only a Preview result opens it in a preview window here.
        var doc = TsangPrintRenderer.Render(vm.RowsView, vm.MonthHeaders, vm.IsPurchase, dlg.Vm, vm.BaseDate);

        if (dlg.UserResult == Alvolio.ERP.Views.Dialogs.TsangPrintOptionDialog.Result.Print)
        {
            // With the Quarter4 option, the title describes the whole 12-month split instead of
            // the three-month period text.
            string label = dlg.Vm.Period == Alvolio.ERP.ViewModels.Dialogs.TsangPrintOptionDialogViewModel.PeriodOption.Quarter4
                ? "4분할 12개월"
                : periodStr;
            string title = $"거래실적 [{label}] ({(vm.IsPurchase ? "매입" : "매출")})";
            var progWin = new Alvolio.ERP.Views.Doc.PrintPreviewWindow(doc, title)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };
            progWin.ShowDialog();
        }
    }

    private void CloseBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The floating dock window is closed first, so it does not outlive the tab that hosts this
        // page.
        DockHost.CloseFloat();
        var win = System.Windows.Window.GetWindow(this);
        // Closes the main view model's currently selected tab, found through the hosting window,
        // rather than a tab looked up from this page. If the window's data context or the selected
        // tab is of another type, only the dock is closed.
        if (win?.DataContext is Alvolio.ERP.ViewModels.MainViewModel mainVm
            && mainVm.SelectedTab is Alvolio.ERP.ViewModels.TabItemModel tab)
        {
            mainVm.CloseTabCommand.Execute(tab);
        }
    }

    private class NumberDbNullConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Null and DBNull become an empty string and any other value passes through unchanged,
        /// leaving the binding's StringFormat to do the formatting.
        /// </summary>
        public object Convert (object v, Type t, object p, System.Globalization.CultureInfo c) => v == null || v is DBNull ? "" : v;
        /// <summary>
        /// The grid is read-only, so nothing is ever written back.
        /// </summary>
        public object ConvertBack (object v, Type t, object p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
        /// <summary>
        /// Stateless, so one shared instance serves every numeric column.
        /// </summary>
        public static readonly NumberDbNullConverter Instance = new();
    }
}

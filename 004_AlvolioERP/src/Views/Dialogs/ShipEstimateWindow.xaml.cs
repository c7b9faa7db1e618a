/*
 * Shows a freight estimate's rows, total and excluded items. Apply and Close only set
 * DialogResult, so callers check it before using AppliedFee, which holds the total either way.
 */
using System.Windows;
using Alvolio.ERP.Services;

namespace Alvolio.ERP.Views.Dialogs;

public partial class ShipEstimateWindow : Window
{
    /// <summary>산출된 운임비 합계.</summary>
    public decimal AppliedFee { get; private set; }

    public ShipEstimateWindow(ShipEstimateResult result, bool canApply = true)
    {
        InitializeComponent();

        RowsList.ItemsSource = result.Rows;
        TotalFeeText.Text = $"{result.TotalFee:N0}원";

        AppliedFee = result.TotalFee;
        // Applying needs both permission and a positive total; a zero total leaves the button
        // disabled.
        ApplyButton.IsEnabled = canApply && result.TotalFee > 0;
        NoRowsText.Visibility = result.Rows.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;

        if (result.ExcludedItems.Count > 0)
        {
            ExcludedPanel.Visibility = Visibility.Visible;
            ExcludedList.ItemsSource = result.ExcludedItems;
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

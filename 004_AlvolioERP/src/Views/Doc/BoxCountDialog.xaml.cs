/*
 * Shows an order's number, group and bulk and weight totals, then asks for a positive box count.
 * BoxCount is set only by a valid OK, which also closes the dialog with a true result.
 */
using System.Printing;
using System.Windows;
using System.Windows.Input;
using Alvolio.ERP.Infrastructure;
using Alvolio.ERP.ViewModels.Doc;

namespace Alvolio.ERP.Views.Doc;

public partial class BoxCountDialog : Window
{
    /// <summary>
    /// Stays 0 unless OK succeeds.
    /// </summary>
    public int BoxCount { get; private set; }

    public BoxCountDialog(int ock, string sg1, decimal bulkSum, decimal weightSum)
    {
        InitializeComponent();

        TxtInfo.Text = $"No.{ock}  [{sg1}]\n부피합계: {bulkSum:N3}   무게합계: {weightSum:N3}\n\n상자 수를 입력하세요.";
        TxtCount.Text = "1";

        // Runs after loading so the preset "1" is selected and replaced by the first keystroke.
        this.Loaded += (_, _) =>
        {
            TxtCount.SelectAll();
            TxtCount.Focus();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Text that is not a number, zero or a negative value keeps the dialog open.
        if (int.TryParse(TxtCount.Text, out int count) && count > 0)
        {
            BoxCount = count;
            DialogResult = true;
        }
        else
        {
            MessageBox.Show("1 이상의 숫자를 입력하세요.", "오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtCount.Focus();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void TxtCount_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through the same checks as OK.
        if (e.Key == Key.Enter)
            Ok_Click(sender, e);
    }
}

/*
 * Inserts two receipts in the same year, then computes the expected debt, count and accrued sum
 * with SQL over the whole receipts table, so older rows count too. It compares these with
 * ReportForm's total debt label and with its period report for a one-year range and a one-month
 * range.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZhkhApp.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportsTotalDebtsAndReceiptsOfPeriod()
        {
            TestData.Login("admin", "admin123");
            int july = TestData.Receipt(TestData.Apartment("21"), TestData.Person(TestData.Unique("Отчёт")), 7, 2023, 321m);
            TestData.Receipt(TestData.Apartment("22"), TestData.Person(TestData.Unique("Отчёт")), 3, 2023, 123m);
            decimal debt = Convert.ToDecimal(TestData.Scalar("SELECT SUM(remaining_amount) FROM receipts"));
            long receiptsOf2023 = (long)TestData.Scalar("SELECT COUNT(*) FROM receipts WHERE period_year = 2023");
            decimal accruedIn2023 = Convert.ToDecimal(TestData.Scalar("SELECT SUM(total_sum) FROM receipts WHERE period_year = 2023"));

            var form = new ReportForm();
            form.Show();
            Assert.Equal($"Общая задолженность: {debt:F2} руб.", TestData.Field<Label>(form, "lblTotalDebt").Text);

            // Tab 2 holds the period report, whose dates and button are set below.
            TestData.Field<TabControl>(form, "tabControl").SelectedIndex = 2;
            TestData.Field<DateTimePicker>(form, "dtpStartDate").Value = new DateTime(2023, 1, 1);
            TestData.Field<DateTimePicker>(form, "dtpEndDate").Value = new DateTime(2023, 12, 31);
            TestData.Click(form, "btnGenerateReport");
            var rows = TestData.Rows(form, "dgvReceipts");
            Assert.Equal(receiptsOf2023, rows.Length);
            Assert.All(rows, r => Assert.Equal(2023, Convert.ToInt32(r.Cells["period_year"].Value)));
            // StartsWith leaves room for further text after the accrued total.
            Assert.StartsWith($"Итого начислено: {accruedIn2023:F2} руб.", TestData.Field<Label>(form, "lblSummary").Text);

            // This range covers only the first receipt's month, so the other new receipt, four
            // months earlier, must drop out and leave just the first receipt's id.
            TestData.Field<DateTimePicker>(form, "dtpStartDate").Value = new DateTime(2023, 7, 1);
            TestData.Field<DateTimePicker>(form, "dtpEndDate").Value = new DateTime(2023, 7, 31);
            TestData.Click(form, "btnGenerateReport");
            Assert.Equal(new[] { july }, TestData.Rows(form, "dgvReceipts").Select(r => Convert.ToInt32(r.Cells["receipt_id"].Value)));
            form.Dispose();
        }
    }
}

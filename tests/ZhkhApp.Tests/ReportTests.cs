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
            TestData.Receipt(TestData.Apartment("21"), TestData.Person(TestData.Unique("Отчёт")), 7, 2023, 321m);
            decimal debt = Convert.ToDecimal(TestData.Scalar("SELECT SUM(remaining_amount) FROM receipts"));
            long receiptsOf2023 = (long)TestData.Scalar("SELECT COUNT(*) FROM receipts WHERE period_year = 2023");
            decimal accruedIn2023 = Convert.ToDecimal(TestData.Scalar("SELECT SUM(total_sum) FROM receipts WHERE period_year = 2023"));

            var form = new ReportForm();
            form.Show();
            Assert.Equal($"Общая задолженность: {debt:F2} руб.", TestData.Field<Label>(form, "lblTotalDebt").Text);

            TestData.Field<TabControl>(form, "tabControl").SelectedIndex = 2;
            TestData.Field<DateTimePicker>(form, "dtpStartDate").Value = new DateTime(2023, 1, 1);
            TestData.Field<DateTimePicker>(form, "dtpEndDate").Value = new DateTime(2023, 12, 31);
            TestData.Click(form, "btnGenerateReport");
            var rows = TestData.Rows(form, "dgvReceipts");
            Assert.Equal(receiptsOf2023, rows.Length);
            Assert.All(rows, r => Assert.Equal(2023, Convert.ToInt32(r.Cells["period_year"].Value)));
            Assert.StartsWith($"Итого начислено: {accruedIn2023:F2} руб.", TestData.Field<Label>(form, "lblSummary").Text);
            form.Dispose();
        }
    }
}

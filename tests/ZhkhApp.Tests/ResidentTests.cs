/*
 * Logs in as a resident linked to one person and checks that ResidentForm shows only that person's
 * receipts, their total debt and a penalty for each selected receipt.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZhkhApp.Tests
{
    public class ResidentTests
    {
        [Fact]
        public void ResidentSeesOwnReceiptsDebtAndPenalty()
        {
            string lastName = TestData.Unique("Жилец");
            int person = TestData.Person(lastName);
            int apartment = TestData.Apartment("12");
            int overdue = TestData.Receipt(apartment, person, 1, 2025, 1000m);
            int paid = TestData.Receipt(apartment, person, 2, 2025, 400m);
            TestData.Scalar("INSERT INTO payments (receipt_id, amount, payment_method) VALUES (@p0, 400, 'Наличные (в кассе)')", paid);
            int notDue = TestData.Receipt(apartment, person, DateTime.Today.Month, DateTime.Today.Year, 250m);
            // A second person with the same name gets a 700 receipt for the same apartment; this
            // receipt must not show, which proves the form filters by person id rather than by
            // name.
            TestData.Receipt(apartment, TestData.Person(lastName), 1, 2025, 700m);
            string username = TestData.Unique("resident");
            TestData.User(username, "pass", "resident", person);
            Assert.Equal(DialogResult.OK, TestData.Login(username, "pass").DialogResult);

            var form = new ResidentForm();
            form.Show();
            var rows = TestData.Rows(form, "dgvReceipts");
            Assert.Equal(new[] { notDue, overdue, paid }.OrderBy(id => id), rows.Select(r => Convert.ToInt32(r.Cells["receipt_id"].Value)).OrderBy(id => id));
            // 1000 overdue + 0 left on the paid receipt + 250 for the current month = 1250; the
            // other person's 700 is left out.
            Assert.Equal($"Общая задолженность: {1250m:F2} руб.", TestData.Field<Label>(form, "lblTotalDebt").Text);

            var grid = TestData.Field<DataGridView>(form, "dgvReceipts");
            var penalty = TestData.Field<Label>(form, "lblPenaltyInfo");
            foreach (var row in rows)
            {
                // Moving the current cell is expected to update the penalty label for that
                // receipt.
                grid.CurrentCell = row.Cells["receipt_id"];
                decimal shown = decimal.Parse(penalty.Text.Replace("Пени на сегодня: ", "").Replace(" руб.", ""));
                // Only the unpaid past receipt may show a positive penalty; the paid receipt and
                // the current month's receipt show zero.
                Assert.True(Convert.ToInt32(row.Cells["receipt_id"].Value) == overdue ? shown > 0 : shown == 0, penalty.Text);
            }
            form.Dispose();
        }
    }
}

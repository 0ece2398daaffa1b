/*
 * Creates an operator with no linked person and logs in as it. Checks that OperatorForm lists
 * every receipt in the table, not a filtered set, and that a receipt inserted by SQL appears once
 * the refresh button reloads the grid.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZhkhApp.Tests
{
    public class OperatorTests
    {
        [Fact]
        public void OperatorSeesReceiptsAndRefreshes()
        {
            string username = TestData.Unique("operator");
            TestData.User(username, "oppass", "operator", null);
            Assert.Equal(DialogResult.OK, TestData.Login(username, "oppass").DialogResult);
            Assert.Equal("operator", MainForm.CurrentRole);
            // Without a linked person the full name is expected to be the username.
            Assert.Equal(username, MainForm.CurrentUserFullName);

            var form = new OperatorForm();
            form.Show();
            Assert.Equal((long)TestData.Scalar("SELECT COUNT(*) FROM receipts"), TestData.Rows(form, "dgvReceipts").Length);

            int receipt = TestData.Receipt(TestData.Apartment("30"), TestData.Person(TestData.Unique("Оператор")), 9, 2025, 500m);
            TestData.Click(form, "btnRefresh");
            Assert.Contains(receipt, TestData.Rows(form, "dgvReceipts").Select(r => Convert.ToInt32(r.Cells["receipt_id"].Value)));
            form.Dispose();
        }
    }
}

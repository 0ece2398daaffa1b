/*
 * Checks that a receipt added and changed by plain SQL, outside any form, appears in LogForm's
 * grid as exactly one INSERT and one UPDATE for that record; the operations are sorted because
 * their order in the grid is not part of the check.
 */
using System;
using System.Linq;
using Xunit;

namespace ZhkhApp.Tests
{
    public class LogTests
    {
        [Fact]
        public void ReceiptChangesShowInLog()
        {
            TestData.Login("admin", "admin123");
            int receipt = TestData.Receipt(TestData.Apartment("8"), TestData.Person(TestData.Unique("Журнал")), 4, 2025, 100m);
            TestData.Scalar("UPDATE receipts SET total_sum = 150 WHERE receipt_id = @p0", receipt);

            var form = new LogForm();
            form.Show();
            var operations = TestData.Rows(form, "dgvLog")
                .Where(r => r.Cells["table_name"].Value.Equals("receipts") && Convert.ToInt32(r.Cells["record_id"].Value) == receipt)
                .Select(r => r.Cells["operation"].Value.ToString());
            Assert.Equal(new[] { "INSERT", "UPDATE" }, operations.OrderBy(o => o));
            form.Dispose();
        }
    }
}

/*
 * Drives the administrator forms through their private controls after logging in as the seeded
 * administrator. One test selects every entry of the table list and checks the grid gets columns.
 * The other adds and then edits one row in each of five tables through EditForm, in dependency
 * order, because each new id feeds the next table's pickers. The rows are then read back with SQL,
 * and the user rows are checked by logging in with them.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Xunit;

namespace ZhkhApp.Tests
{
    public class AdminTests
    {
        [Fact]
        public void AdminFormLoadsEachEntry()
        {
            TestData.Login("admin", "admin123");
            var form = new AdminForm();
            form.Show();
            var list = TestData.Field<ComboBox>(form, "cbTables");
            var grid = TestData.Field<DataGridView>(form, "dgvList");
            // Counting down, the loop ends on index 0 right after index 1, so with two or more
            // entries each assignment is a real change and raises the list's change handler.
            for (int i = list.Items.Count - 1; i >= 0; i--)
            {
                // Clearing the source first means a table that is not reloaded fails at the
                // Columns read instead of passing on the previous table's data.
                grid.DataSource = null;
                list.SelectedIndex = i;
                Assert.NotEmpty(((DataTable)grid.DataSource).Columns);
            }
            form.Dispose();
        }

        /// <summary>
        /// A null id opens EditForm to add a row and a number opens it to edit that row; either way
        /// Save is expected to set DialogResult to OK.
        /// </summary>
        static void Save(string table, int? id, Action<EditForm> fill)
        {
            var form = new EditForm(table, id);
            form.Show();
            fill(form);
            TestData.Click(form, "btnSave");
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        static void Text(EditForm form, string box, string text) => TestData.Field<TextBox>(form, box).Text = text;
        static void Pick(EditForm form, string combo, object value) => TestData.Field<ComboBox>(form, combo).SelectedValue = value;
        /// <summary>
        /// The largest key is taken as the row just saved, which holds only while no other test
        /// inserts into the table at the same time.
        /// </summary>
        static int Last(string table, string key) => Convert.ToInt32(TestData.Scalar($"SELECT MAX({key}) FROM {table}"));
        static string Row(string sql, int id) => Convert.ToString(TestData.Scalar(sql, id));

        [Fact]
        public void EditFormAddsAndEditsEachTable()
        {
            TestData.Login("admin", "admin123");
            string lastName = TestData.Unique("Петров");
            Save("persons", null, f => { Text(f, "txtLastName", lastName); Text(f, "txtFirstName", "Пётр"); Text(f, "txtMiddleName", ""); });
            int person = Last("persons", "person_id");
            Save("persons", person, f => Text(f, "txtFirstName", "Павел"));
            Assert.Equal(lastName + " Павел", Row("SELECT last_name || ' ' || first_name FROM persons WHERE person_id = @p0", person));

            Save("apartments", null, f => { Text(f, "txtNumber", "15а"); Text(f, "txtArea", "42.5"); Text(f, "txtResidentCount", "3"); Pick(f, "cbAddress", 2); });
            int apartment = Last("apartments", "apartment_id");
            Save("apartments", apartment, f => Text(f, "txtArea", "44"));
            // The area comes back with two decimals, so 44 reads as 44.00, and the last value is
            // the picked address id 2.
            Assert.Equal("15а 44.00 3 2", Row("SELECT concat_ws(' ', apt_number, area, resident_count, address_id) FROM apartments WHERE apartment_id = @p0", apartment));

            Save("receipts", null, f => { Pick(f, "cbApartment", apartment); Text(f, "txtMonth", "3"); Text(f, "txtYear", "2025"); Text(f, "txtPenalty", ""); Text(f, "txtTotalSum", "800"); Pick(f, "cbPerson", person); });
            int receipt = Last("receipts", "receipt_id");
            Save("receipts", receipt, f => Text(f, "txtTotalSum", "900"));
            // Raising the sum from 800 to 900 is expected to carry over into the remaining amount,
            // which stays unpaid.
            Assert.Equal($"{apartment} {person} 900.00 Не оплачена", Row("SELECT concat_ws(' ', apartment_id, issued_to_person_id, remaining_amount, status) FROM receipts WHERE receipt_id = @p0", receipt));

            Save("payments", null, f => { Pick(f, "cbReceipt", receipt); Text(f, "txtAmount", "100"); TestData.Field<ComboBox>(f, "cbPaymentMethod").SelectedIndex = 1; });
            int payment = Last("payments", "payment_id");
            Save("payments", payment, f => Text(f, "txtAmount", "250"));
            // Editing the payment from 100 to 250 leaves 900 - 250 = 650 on the receipt, now
            // partly paid, and the method at index 1 is the cash-at-desk entry.
            Assert.Equal("650.00 Частично оплачена Наличные (в кассе)", Row("SELECT concat_ws(' ', remaining_amount, r.status, payment_method) FROM receipts r JOIN payments p USING (receipt_id) WHERE payment_id = @p0", payment));

            string username = TestData.Unique("user");
            int resident = Convert.ToInt32(TestData.Scalar("SELECT role_id FROM roles WHERE role_name = 'resident'"));
            Save("users", null, f => { Text(f, "txtUsername", username); Text(f, "txtPassword", "secret"); Pick(f, "cbRole", resident); Pick(f, "cbPerson", person); });
            Save("users", Last("users", "user_id"), f => Text(f, "txtUsername", username + "z"));
            Assert.Equal(DialogResult.OK, TestData.Login(username + "z", "secret").DialogResult);
            Assert.Equal("resident", MainForm.CurrentRole);
            // The full name is expected to be the linked person's last and first name, and the
            // empty middle name adds nothing to it.
            Assert.Equal(lastName + " Павел", MainForm.CurrentUserFullName);

            Save("users", Last("users", "user_id"), f => Text(f, "txtPassword", "secret2"));
            // A changed password is expected to be stored as a bcrypt hash, not as the typed text.
            Assert.StartsWith("$2a$", (string)TestData.Scalar("SELECT password_hash FROM users WHERE username = @p0", username + "z"));
            Assert.Equal(DialogResult.OK, TestData.Login(username + "z", "secret2").DialogResult);
        }
    }
}

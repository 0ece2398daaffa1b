/*
 * Shared helpers for the tests: logging in through LoginForm, reading private form controls by
 * reflection, and writing rows straight to the database with SQL. Parallel runs are turned off for
 * the assembly because the forms share the session values in MainForm and the tests read back the
 * newest row ids.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZhkhApp.Tests
{
    // Общие шаги тестов: вход через LoginForm, элементы форм, строки в базе
    public static class TestData
    {
        /// <summary>
        /// Counts Unique calls so that two names made within the same tick still differ.
        /// </summary>
        static int counter;

        // Строку подключения тесты получают, как программа: входом администратора
        static TestData()
        {
            // Only the session values the login leaves in MainForm are needed here, so the form
            // itself is disposed.
            Login("admin", "admin123").Dispose();
        }

        /// <summary>
        /// For example, Unique("user") joins the prefix, the clock ticks modulo 100000000, "x" and
        /// the counter, giving something like user12345678x1.
        /// </summary>
        public static string Unique(string prefix) => prefix + DateTime.Now.Ticks % 100000000 + "x" + (++counter);

        /// <summary>
        /// Looks up a non-public instance field by the control's name on the form's own type; an
        /// unknown name returns a null field and the GetValue call then throws.
        /// </summary>
        public static T Field<T>(object form, string name) =>
            (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static void Click(Form form, string button) => Field<Button>(form, button).PerformClick();

        public static LoginForm Login(string username, string password)
        {
            var form = new LoginForm();
            form.Show();
            Field<TextBox>(form, "txtUsername").Text = username;
            Field<TextBox>(form, "txtPassword").Text = password;
            Click(form, "btnLogin");
            return form;
        }

        // Строки грида без пустой строки для ввода
        public static DataGridViewRow[] Rows(Form form, string grid) =>
            Field<DataGridView>(form, grid).Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToArray();

        public static object Scalar(string sql, params object[] args)
        {
            using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("p" + i, args[i]);
                    return cmd.ExecuteScalar();
                }
            }
        }

        public static int Person(string lastName) => Convert.ToInt32(Scalar(
            "INSERT INTO persons (last_name, first_name, middle_name) VALUES (@p0, 'Иван', 'Петрович') RETURNING person_id", lastName));

        public static int Apartment(string number) => Convert.ToInt32(Scalar(
            "INSERT INTO apartments (apt_number, area, resident_count, address_id) VALUES (@p0, 50, 2, 1) RETURNING apartment_id", number));

        public static int Receipt(int apartmentId, int personId, int month, int year, decimal sum) => Convert.ToInt32(Scalar(
            "INSERT INTO receipts (apartment_id, period_month, period_year, total_sum, issued_to_person_id) VALUES (@p0, @p1, @p2, @p3, @p4) RETURNING receipt_id",
            apartmentId, month, year, sum, personId));

        /// <summary>
        /// crypt with gen_salt('bf') stores a bcrypt hash. A role name missing from roles makes the
        /// SELECT return no row, so no user is inserted. A null person is sent as DBNull.
        /// </summary>
        public static void User(string username, string password, string role, int? personId) => Scalar(
            "INSERT INTO users (username, password_hash, role_id, person_id) SELECT @p0, crypt(@p1, gen_salt('bf')), role_id, @p3 FROM roles WHERE role_name = @p2",
            username, password, role, (object)personId ?? DBNull.Value);
    }
}

/*
 * Builds one add-or-edit dialog for the table the caller names, lays out that table's input fields
 * at run time and saves them with a parameterized INSERT or UPDATE. The constructor fixes the
 * order: the buttons are created first, then only the fields for that table, then the lookup lists
 * are bound, and only then, for an existing record, the row is read so that combo selections can
 * match the bound values. Saving uses the connection string held in MainForm. Any error is shown
 * in a message box and the dialog stays open; on success it closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Npgsql;
using System.Data;

namespace ZhkhApp
{
    public class EditForm : Form
    {
        /// <summary>
        /// Table the dialog works on; it chooses which fields exist, which queries run and the
        /// title text. Names other than the five handled ones get no fields at all.
        /// </summary>
        private string tableName;
        /// <summary>
        /// Key of the record being edited; null means a new record, so the save step inserts
        /// instead of updating.
        /// </summary>
        private int? editId;
        private Button btnSave;
        private Button btnCancel;

        private TextBox txtNumber, txtArea, txtResidentCount;
        private TextBox txtLastName, txtFirstName, txtMiddleName;
        private TextBox txtMonth, txtYear, txtPenalty, txtTotalSum;
        private TextBox txtUsername, txtPassword;
        private TextBox txtAmount;

        /// <summary>
        /// Only the controls for the current table are created, and the rest stay null;
        /// LoadComboBoxes relies on this to skip lists that are not on the form.
        /// </summary>
        private ComboBox cbAddress, cbApartment, cbPerson, cbRole;
        private ComboBox cbReceipt, cbPaymentMethod;

        private System.ComponentModel.IContainer components = null;

        public EditForm(string table, int? id)
        {
            tableName = table;
            editId = id;
            // InitializeComponent must run first so the buttons exist, and CreateDynamicFields
            // must run before LoadComboBoxes because the loaders only fill combos that were
            // created.
            InitializeComponent();
            CreateDynamicFields();
            LoadComboBoxes();

            // The row is read only after the combos are bound, so that setting SelectedValue can
            // find the matching item.
            if (editId.HasValue)
            {
                this.Text = "Редактирование: " + GetRussianName();
                LoadDataForEdit();
            }
            else
            {
                this.Text = "Добавление: " + GetRussianName();
            }
        }

        // Получить русское название таблицы для заголовка
        private string GetRussianName()
        {
            switch (tableName)
            {
                case "apartments": return "Квартира";
                case "persons": return "Человек";
                case "receipts": return "Квитанция";
                case "users": return "Пользователь";
                case "payments": return "Платёж";
                // Unknown table names fall back to the raw name in the title.
                default: return tableName;
            }
        }

        // Получить имя первичного ключа для таблицы
        private string GetPrimaryKeyName(string table)
        {
            switch (table)
            {
                case "apartments": return "apartment_id";
                case "persons": return "person_id";
                case "receipts": return "receipt_id";
                case "payments": return "payment_id";
                case "users": return "user_id";
                // The fallback appends _id, so "streets" would give "streets_id".
                default: return table + "_id";
            }
        }

        private void CreateDynamicFields()
        {
            // Vertical position of the next row. Each AddField or AddCombo moves it 40 px down, so
            // the six receipt rows sit at y = 30, 70, 110, 150, 190 and 230, above the buttons at
            // 420.
            int y = 30;

            if (tableName == "apartments")
            {
                AddField("Номер квартиры:", ref y, out txtNumber);
                AddField("Площадь (кв.м):", ref y, out txtArea);
                AddField("Кол-во проживающих:", ref y, out txtResidentCount);
                AddCombo("Адрес:", ref y, out cbAddress);
            }
            else if (tableName == "persons")
            {
                AddField("Фамилия:", ref y, out txtLastName);
                AddField("Имя:", ref y, out txtFirstName);
                AddField("Отчество:", ref y, out txtMiddleName);
            }
            else if (tableName == "receipts")
            {
                AddCombo("Квартира:", ref y, out cbApartment);
                AddField("Месяц (1-12):", ref y, out txtMonth);
                AddField("Год:", ref y, out txtYear);
                AddField("Пени (руб):", ref y, out txtPenalty);
                AddField("Сумма (руб):", ref y, out txtTotalSum);
                AddCombo("Выписано на:", ref y, out cbPerson);
            }
            else if (tableName == "users")
            {
                AddField("Логин:", ref y, out txtUsername);
                AddField("Пароль:", ref y, out txtPassword);
                AddCombo("Роль:", ref y, out cbRole);
                AddCombo("Связать с человеком:", ref y, out cbPerson);
            }
            else if (tableName == "payments")
            {
                AddCombo("Квитанция:", ref y, out cbReceipt);
                AddField("Сумма оплаты:", ref y, out txtAmount);
                AddCombo("Способ оплаты:", ref y, out cbPaymentMethod);
            }
        }

        /// <summary>
        /// Places a label at x = 20 and a text box at x = 180 on the same row. It returns the box
        /// through the out parameter so the caller's field is set, then advances y for the next
        /// row.
        /// </summary>
        private void AddField(string labelText, ref int y, out TextBox tb)
        {
            Label lbl = new Label() { Text = labelText, Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(150, 25) };
            tb = new TextBox() { Location = new System.Drawing.Point(180, y), Size = new System.Drawing.Size(200, 25) };
            this.Controls.Add(lbl);
            this.Controls.Add(tb);
            y += 40;
        }

        private void AddCombo(string labelText, ref int y, out ComboBox cb)
        {
            Label lbl = new Label() { Text = labelText, Location = new System.Drawing.Point(20, y), Size = new System.Drawing.Size(150, 25) };
            // DropDownList allows no typed text, so the choice is limited to the items bound or
            // added later.
            cb = new ComboBox() { Location = new System.Drawing.Point(180, y), Size = new System.Drawing.Size(200, 28), DropDownStyle = ComboBoxStyle.DropDownList };
            this.Controls.Add(lbl);
            this.Controls.Add(cb);
            y += 40;
        }

        /// <summary>
        /// Binds every combo the current table created, each through its own short-lived
        /// connection. A DataTable becomes the DataSource; DisplayMember names the shown column and
        /// ValueMember names the key column that SelectedValue returns and the save queries pass
        /// on. All the queries share one try block, so the first failure shows one message and the
        /// lists after it stay empty.
        /// </summary>
        private void LoadComboBoxes()
        {
            try
            {
                // Загрузка адресов
                if (cbAddress != null)
                {
                    using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                    {
                        conn.Open();
                        // Shows the street and house joined, e.g. street "Central" with house "7"
                        // is displayed as "Central, д.7", while the value kept is address_id.
                        string sql = "SELECT address_id, street_name || ', д.' || house_number as addr FROM addresses JOIN streets ON addresses.street_id = streets.street_id";
                        var adapter = new NpgsqlDataAdapter(sql, conn);
                        var dt = new DataTable();
                        adapter.Fill(dt);
                        cbAddress.DisplayMember = "addr";
                        cbAddress.ValueMember = "address_id";
                        cbAddress.DataSource = dt;
                    }
                }

                // Загрузка квартир для квитанций
                if (cbApartment != null)
                {
                    using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                    {
                        conn.Open();
                        var adapter = new NpgsqlDataAdapter("SELECT apartment_id, apt_number FROM apartments", conn);
                        var dt = new DataTable();
                        adapter.Fill(dt);
                        cbApartment.DisplayMember = "apt_number";
                        cbApartment.ValueMember = "apartment_id";
                        cbApartment.DataSource = dt;
                    }
                }

                // Загрузка жильцов (персон)
                if (cbPerson != null)
                {
                    // cbPerson serves both receipts (the person the receipt is issued to) and
                    // users (the linked person), so this one query fills it for either table.
                    using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                    {
                        conn.Open();
                        var adapter = new NpgsqlDataAdapter("SELECT person_id, last_name || ' ' || first_name as name FROM persons", conn);
                        var dt = new DataTable();
                        adapter.Fill(dt);
                        cbPerson.DisplayMember = "name";
                        cbPerson.ValueMember = "person_id";
                        cbPerson.DataSource = dt;
                    }
                }

                // Загрузка ролей пользователей
                if (cbRole != null)
                {
                    using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                    {
                        conn.Open();
                        var adapter = new NpgsqlDataAdapter("SELECT role_id, role_name FROM roles", conn);
                        var dt = new DataTable();
                        adapter.Fill(dt);
                        cbRole.DisplayMember = "role_name";
                        cbRole.ValueMember = "role_id";
                        cbRole.DataSource = dt;
                    }
                }

                // Загрузка квитанций для платежей
                if (cbReceipt != null)
                {
                    using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                    {
                        conn.Open();
                        // The display text joins the receipt key and the apartment number, e.g.
                        // receipt 5 for apartment 12 shows "№5 (кв.12)". Ordering by key makes the
                        // list follow receipt numbers.
                        string sql = @"
                            SELECT r.receipt_id, 
                                   '№' || r.receipt_id || ' (кв.' || a.apt_number || ')' as receipt_info
                            FROM receipts r
                            JOIN apartments a ON r.apartment_id = a.apartment_id
                            ORDER BY r.receipt_id";
                        var adapter = new NpgsqlDataAdapter(sql, conn);
                        var dt = new DataTable();
                        adapter.Fill(dt);
                        cbReceipt.DisplayMember = "receipt_info";
                        cbReceipt.ValueMember = "receipt_id";
                        cbReceipt.DataSource = dt;
                    }
                }

                // Заполнение ComboBox способов оплаты
                if (cbPaymentMethod != null)
                {
                    // Payment methods are a fixed list of strings, and the selected string itself
                    // is what gets stored. Index 0 preselects the first method, so SelectedItem
                    // has a value on a new payment.
                    cbPaymentMethod.Items.Clear();
                    cbPaymentMethod.Items.AddRange(new object[] { "Банковская карта", "Наличные (в кассе)", "Онлайн-кошелёк" });
                    cbPaymentMethod.DropDownStyle = ComboBoxStyle.DropDownList;
                    cbPaymentMethod.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки справочников: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the edited row with SELECT * and copies each column into the matching control by
        /// column name. If no row has that key, the fields stay as they were created.
        /// </summary>
        private void LoadDataForEdit()
        {
            try
            {
                // Table and key names go into the SQL as double-quoted identifiers with any inner
                // double quote doubled, while the key value is passed as the @id parameter.
                string pkName = GetPrimaryKeyName(tableName);
                using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();

                    // Выполняем параметризованный запрос
                    using (var cmd = new NpgsqlCommand("SELECT * FROM \"" + tableName.Replace("\"", "\"\"") + "\" WHERE \"" + pkName.Replace("\"", "\"\"") + "\" = @id", conn))
                    {
                        cmd.Parameters.AddWithValue("@id", editId.Value);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                if (tableName == "apartments")
                                {
                                    txtNumber.Text = reader["apt_number"].ToString();
                                    txtArea.Text = reader["area"].ToString();
                                    txtResidentCount.Text = reader["resident_count"].ToString();
                                    // Combos are set by key: SelectedValue picks the item whose
                                    // ValueMember column equals the stored value.
                                    cbAddress.SelectedValue = reader["address_id"];
                                }
                                else if (tableName == "persons")
                                {
                                    txtLastName.Text = reader["last_name"].ToString();
                                    txtFirstName.Text = reader["first_name"].ToString();
                                    txtMiddleName.Text = reader["middle_name"].ToString();
                                }
                                else if (tableName == "receipts")
                                {
                                    cbApartment.SelectedValue = reader["apartment_id"];
                                    txtMonth.Text = reader["period_month"].ToString();
                                    txtYear.Text = reader["period_year"].ToString();
                                    txtPenalty.Text = reader["penalty"].ToString();
                                    txtTotalSum.Text = reader["total_sum"].ToString();
                                    cbPerson.SelectedValue = reader["issued_to_person_id"];
                                }
                                else if (tableName == "users")
                                {
                                    txtUsername.Text = reader["username"].ToString();
                                    // The stored password hash is never shown. An empty box here
                                    // tells the save step to keep the existing hash.
                                    txtPassword.Text = "";
                                    cbRole.SelectedValue = reader["role_id"];
                                    // A database NULL person becomes a null SelectedValue, meaning
                                    // no linked person.
                                    cbPerson.SelectedValue = reader["person_id"] != DBNull.Value ? reader["person_id"] : null;
                                }
                                else if (tableName == "payments")
                                {
                                    cbReceipt.SelectedValue = reader["receipt_id"];
                                    txtAmount.Text = reader["amount"].ToString();
                                    // Selects the item whose text equals the stored method,
                                    // matching how BtnSave_Click stores the item text.
                                    cbPaymentMethod.SelectedItem = reader["payment_method"].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки данных: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one command for the current table. Each branch picks UPDATE by key when editing
        /// and INSERT otherwise, then adds the value parameters whose names both statements share.
        /// Text fields are parsed here, so a bad number throws before anything runs; the error
        /// lands in the catch with the dialog still open.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            try
            {
                using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();
                    var cmd = new NpgsqlCommand();
                    cmd.Connection = conn;

                    if (tableName == "apartments")
                    {
                        if (editId.HasValue)
                        {
                            cmd.CommandText = "UPDATE apartments SET apt_number=@n, area=@a, resident_count=@c, address_id=@ad WHERE apartment_id=@id";
                            cmd.Parameters.AddWithValue("@id", editId.Value);
                        }
                        else
                        {
                            cmd.CommandText = "INSERT INTO apartments (apt_number, area, resident_count, address_id) VALUES (@n, @a, @c, @ad)";
                        }
                        cmd.Parameters.AddWithValue("@n", txtNumber.Text);
                        // decimal.Parse and int.Parse use the current culture's number format, so
                        // the decimal separator follows the machine's settings.
                        cmd.Parameters.AddWithValue("@a", decimal.Parse(txtArea.Text));
                        cmd.Parameters.AddWithValue("@c", int.Parse(txtResidentCount.Text));
                        cmd.Parameters.AddWithValue("@ad", cbAddress.SelectedValue);
                    }
                    else if (tableName == "persons")
                    {
                        if (editId.HasValue)
                        {
                            cmd.CommandText = "UPDATE persons SET last_name=@l, first_name=@f, middle_name=@m WHERE person_id=@id";
                            cmd.Parameters.AddWithValue("@id", editId.Value);
                        }
                        else
                        {
                            cmd.CommandText = "INSERT INTO persons (last_name, first_name, middle_name) VALUES (@l, @f, @m)";
                        }
                        cmd.Parameters.AddWithValue("@l", txtLastName.Text);
                        cmd.Parameters.AddWithValue("@f", txtFirstName.Text);
                        cmd.Parameters.AddWithValue("@m", txtMiddleName.Text);
                    }
                    else if (tableName == "receipts")
                    {
                        if (editId.HasValue)
                        {
                            cmd.CommandText = "UPDATE receipts SET apartment_id=@ap, period_month=@m, period_year=@y, penalty=@p, total_sum=@t, issued_to_person_id=@i WHERE receipt_id=@id";
                            cmd.Parameters.AddWithValue("@id", editId.Value);
                        }
                        else
                        {
                            cmd.CommandText = "INSERT INTO receipts (apartment_id, period_month, period_year, penalty, total_sum, issued_to_person_id) VALUES (@ap, @m, @y, @p, @t, @i)";
                        }
                        cmd.Parameters.AddWithValue("@ap", cbApartment.SelectedValue);
                        cmd.Parameters.AddWithValue("@m", int.Parse(txtMonth.Text));
                        cmd.Parameters.AddWithValue("@y", int.Parse(txtYear.Text));
                        // An empty penalty is saved as 0 instead of failing to parse; e.g. ""
                        // becomes 0, while "15" becomes 15.
                        cmd.Parameters.AddWithValue("@p", decimal.Parse(txtPenalty.Text == "" ? "0" : txtPenalty.Text));
                        cmd.Parameters.AddWithValue("@t", decimal.Parse(txtTotalSum.Text));
                        cmd.Parameters.AddWithValue("@i", cbPerson.SelectedValue);
                    }
                    else if (tableName == "payments")
                    {
                        if (editId.HasValue)
                        {
                            cmd.CommandText = "UPDATE payments SET receipt_id=@rid, amount=@amt, payment_method=@pm WHERE payment_id=@id";
                            cmd.Parameters.AddWithValue("@id", editId.Value);
                        }
                        else
                        {
                            cmd.CommandText = "INSERT INTO payments (receipt_id, amount, payment_method) VALUES (@rid, @amt, @pm)";
                        }
                        cmd.Parameters.AddWithValue("@rid", cbReceipt.SelectedValue);
                        cmd.Parameters.AddWithValue("@amt", decimal.Parse(txtAmount.Text));
                        cmd.Parameters.AddWithValue("@pm", cbPaymentMethod.SelectedItem.ToString());
                    }
                    else if (tableName == "users")
                    {
                        if (editId.HasValue)
                        {
                            // A blank password on edit leaves password_hash out of the UPDATE,
                            // which keeps the old hash. Only a typed password is hashed again.
                            if (string.IsNullOrEmpty(txtPassword.Text))
                            {
                                cmd.CommandText = "UPDATE users SET username=@u, role_id=@r, person_id=@per WHERE user_id=@id";
                            }
                            else
                            {
                                // The password is hashed inside the database by crypt with a new
                                // 'bf' salt from gen_salt. The typed text travels only as the @p
                                // parameter, and the column receives the crypt result.
                                cmd.CommandText = "UPDATE users SET username=@u, password_hash=crypt(@p, gen_salt('bf')), role_id=@r, person_id=@per WHERE user_id=@id";
                                cmd.Parameters.AddWithValue("@p", txtPassword.Text);
                            }
                            cmd.Parameters.AddWithValue("@id", editId.Value);
                        }
                        else
                        {
                            cmd.CommandText = "INSERT INTO users (username, password_hash, role_id, person_id) VALUES (@u, crypt(@p, gen_salt('bf')), @r, @per)";
                            cmd.Parameters.AddWithValue("@p", txtPassword.Text);
                        }
                        cmd.Parameters.AddWithValue("@u", txtUsername.Text);
                        cmd.Parameters.AddWithValue("@r", cbRole.SelectedValue);
                        // With no person chosen, the parameter is DBNull.Value, so person_id is
                        // written as SQL NULL.
                        cmd.Parameters.AddWithValue("@per", cbPerson.SelectedValue == null ? DBNull.Value : cbPerson.SelectedValue);
                    }

                    // Runs the one statement the branch built.
                    cmd.ExecuteNonQuery();
                }

                // OK is set only after the statement succeeded, so the caller can tell a save from
                // a cancel; any exception skips this step.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка сохранения: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes with DialogResult.Cancel and writes nothing.
        /// </summary>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates only the two buttons and the fixed form settings; the table's fields are added
        /// later by CreateDynamicFields. The buttons sit at y = 420 in a fixed 500 px high dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSave = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();

            this.btnSave.Text = "Сохранить";
            this.btnSave.Location = new System.Drawing.Point(130, 420);
            this.btnSave.Size = new System.Drawing.Size(100, 35);
            this.btnSave.BackColor = System.Drawing.Color.LightGreen;
            this.btnSave.Click += new EventHandler(this.BtnSave_Click);

            this.btnCancel.Text = "Отмена";
            this.btnCancel.Location = new System.Drawing.Point(250, 420);
            this.btnCancel.Size = new System.Drawing.Size(100, 35);
            this.btnCancel.BackColor = System.Drawing.Color.LightCoral;
            this.btnCancel.Click += new EventHandler(this.BtnCancel_Click);

            this.Text = "Редактирование";
            this.Size = new System.Drawing.Size(480, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = System.Drawing.Color.White;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;

            this.Controls.Add(btnSave);
            this.Controls.Add(btnCancel);

            this.ResumeLayout(false);
        }
    }
}

/*
 * Admin window that lets the user pick a database view or table from a drop-down and shows its
 * rows in a read-only grid. For editable tables it opens EditForm to add or change a row, or
 * deletes the selected row directly. The drop-down handler maps each caption to a table or view
 * name stored in currentView, which every later load, header rename, edit and delete reads.
 * LoadData reruns SELECT * against that name on a fresh connection and then renames known columns
 * to Russian headers. Add, edit and delete reload the grid after they succeed.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Npgsql;

namespace ZhkhApp
{
    public class AdminForm : Form
    {
        private DataGridView dgvList;
        private ComboBox cbTables;
        private Button btnLoad, btnAdd, btnEdit, btnDelete, btnRefresh, btnLogout, btnUsers, btnPayments, btnLog;
        private Label lblTitle, lblUserInfo;

        /// <summary>
        /// Name of the table or view spliced into the SELECT and DELETE text; it starts on the view
        /// that matches drop-down item 0.
        /// </summary>
        private string currentView = "v_receipts_full";
        private bool isUpdating = false;

        public AdminForm()
        {
            // InitializeComponent must run first: it creates the controls and attaches the
            // SelectedIndexChanged handler. LoadViewsList triggers that handler by setting
            // SelectedIndex, so the grid is loaded by the handler and then again by the explicit
            // LoadData.
            InitializeComponent();
            LoadViewsList();
            LoadData();
            DisplayUserInfo();
        }

        private void LoadViewsList()
        {
            cbTables.Items.Clear();
            // Captions are matched by exact text in CbTables_SelectedIndexChanged, so renaming one
            // here needs the same change there; the "---" separator has no case and falls to the
            // default receipts view.
            cbTables.Items.AddRange(new object[] {
                "Квитанции (полные)", "Задолженность по квартирам", "История платежей",
                "---", "Управление: Квартиры", "Управление: Люди", "Управление: Квитанции",
                "Управление: Платежи", "Управление: Пользователи", "Журнал операций"
            });
            cbTables.SelectedIndex = 0;
        }

        private void CbTables_SelectedIndexChanged(object sender, EventArgs e)
        {
            string selected = cbTables.SelectedItem.ToString();
            isUpdating = true;

            // Read-only views and the operation log disable Add, Edit and Delete, while the five
            // management entries map to base tables and enable them.
            switch (selected)
            {
                case "Квитанции (полные)": currentView = "v_receipts_full"; EnableEditButtons(false); break;
                case "Задолженность по квартирам": currentView = "v_apartment_debt"; EnableEditButtons(false); break;
                case "История платежей": currentView = "v_payment_history"; EnableEditButtons(false); break;
                case "Управление: Квартиры": currentView = "apartments"; EnableEditButtons(true); break;
                case "Управление: Люди": currentView = "persons"; EnableEditButtons(true); break;
                case "Управление: Квитанции": currentView = "receipts"; EnableEditButtons(true); break;
                case "Управление: Платежи": currentView = "payments"; EnableEditButtons(true); break;
                case "Управление: Пользователи": currentView = "users"; EnableEditButtons(true); break;
                case "Журнал операций": currentView = "operation_log"; EnableEditButtons(false); break;
                default: currentView = "v_receipts_full"; EnableEditButtons(false); break;
            }
            isUpdating = false;
            LoadData();
        }

        private void EnableEditButtons(bool enable)
        {
            btnAdd.Enabled = enable;
            btnEdit.Enabled = enable;
            btnDelete.Enabled = enable;
        }

        private void BtnLoad_Click(object sender, EventArgs e) => LoadData();
        private void BtnRefresh_Click(object sender, EventArgs e) => LoadData();

        private void LoadData()
        {
            try
            {
                // The name comes only from the fixed switch values and button handlers, so any new
                // entry added there must be a valid SQL table or view name.
                string query = $"SELECT * FROM {currentView}";
                using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();
                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, conn))
                    {
                        DataTable table = new DataTable();
                        adapter.Fill(table);
                        // Binding a new DataTable makes the grid regenerate its columns from the
                        // result set, which is why headers are renamed again after every load.
                        dgvList.DataSource = table;
                    }
                }
                SetRussianHeaders();
            }
            catch (Exception ex)
            {
                // Connection or query errors are shown in a message box, and the grid keeps its
                // previous data source.
                MessageBox.Show("Ошибка: " + ex.Message);
            }
        }

        /// <summary>
        /// Renames grid headers for the current view. Each lookup is checked for null because
        /// Columns[name] returns null when the result set lacks that column, and views without a
        /// branch keep the database column names.
        /// </summary>
        private void SetRussianHeaders()
        {
            if (currentView == "v_receipts_full")
            {
                if (dgvList.Columns["receipt_id"] != null) dgvList.Columns["receipt_id"].HeaderText = "№";
                if (dgvList.Columns["apt_number"] != null) dgvList.Columns["apt_number"].HeaderText = "Квартира";
                if (dgvList.Columns["full_address"] != null) dgvList.Columns["full_address"].HeaderText = "Адрес";
                if (dgvList.Columns["period_month"] != null) dgvList.Columns["period_month"].HeaderText = "Месяц";
                if (dgvList.Columns["period_year"] != null) dgvList.Columns["period_year"].HeaderText = "Год";
                if (dgvList.Columns["total_sum"] != null) dgvList.Columns["total_sum"].HeaderText = "Сумма, руб";
                if (dgvList.Columns["penalty"] != null) dgvList.Columns["penalty"].HeaderText = "Пени, руб";
                if (dgvList.Columns["total_with_penalty"] != null) dgvList.Columns["total_with_penalty"].HeaderText = "Итого, руб";
                if (dgvList.Columns["status"] != null) dgvList.Columns["status"].HeaderText = "Статус";
                if (dgvList.Columns["debtor_name"] != null) dgvList.Columns["debtor_name"].HeaderText = "Должник";
            }
            else if (currentView == "v_apartment_debt")
            {
                if (dgvList.Columns["apt_number"] != null) dgvList.Columns["apt_number"].HeaderText = "Квартира";
                if (dgvList.Columns["address"] != null) dgvList.Columns["address"].HeaderText = "Адрес";
                if (dgvList.Columns["total_accrued"] != null) dgvList.Columns["total_accrued"].HeaderText = "Начислено, руб";
                if (dgvList.Columns["total_paid"] != null) dgvList.Columns["total_paid"].HeaderText = "Оплачено, руб";
                if (dgvList.Columns["current_debt"] != null) dgvList.Columns["current_debt"].HeaderText = "Задолженность, руб";
            }
            else if (currentView == "v_payment_history")
            {
                if (dgvList.Columns["payment_id"] != null) dgvList.Columns["payment_id"].HeaderText = "№ платежа";
                if (dgvList.Columns["apt_number"] != null) dgvList.Columns["apt_number"].HeaderText = "Квартира";
                if (dgvList.Columns["payer_name"] != null) dgvList.Columns["payer_name"].HeaderText = "Плательщик";
                if (dgvList.Columns["payment_date"] != null) dgvList.Columns["payment_date"].HeaderText = "Дата оплаты";
                if (dgvList.Columns["amount"] != null) dgvList.Columns["amount"].HeaderText = "Сумма, руб";
                if (dgvList.Columns["payment_method"] != null) dgvList.Columns["payment_method"].HeaderText = "Способ оплаты";
            }
            else if (currentView == "apartments")
            {
                if (dgvList.Columns["apartment_id"] != null) dgvList.Columns["apartment_id"].HeaderText = "ID";
                if (dgvList.Columns["apt_number"] != null) dgvList.Columns["apt_number"].HeaderText = "№ квартиры";
                if (dgvList.Columns["area"] != null) dgvList.Columns["area"].HeaderText = "Площадь, м²";
                if (dgvList.Columns["resident_count"] != null) dgvList.Columns["resident_count"].HeaderText = "Проживает";
                if (dgvList.Columns["address_id"] != null) dgvList.Columns["address_id"].HeaderText = "ID адреса";
            }
            else if (currentView == "persons")
            {
                if (dgvList.Columns["person_id"] != null) dgvList.Columns["person_id"].HeaderText = "ID";
                if (dgvList.Columns["last_name"] != null) dgvList.Columns["last_name"].HeaderText = "Фамилия";
                if (dgvList.Columns["first_name"] != null) dgvList.Columns["first_name"].HeaderText = "Имя";
                if (dgvList.Columns["middle_name"] != null) dgvList.Columns["middle_name"].HeaderText = "Отчество";
            }
            else if (currentView == "receipts")
            {
                if (dgvList.Columns["receipt_id"] != null) dgvList.Columns["receipt_id"].HeaderText = "№";
                if (dgvList.Columns["apartment_id"] != null) dgvList.Columns["apartment_id"].HeaderText = "ID квартиры";
                if (dgvList.Columns["total_sum"] != null) dgvList.Columns["total_sum"].HeaderText = "Сумма";
                if (dgvList.Columns["penalty"] != null) dgvList.Columns["penalty"].HeaderText = "Пени";
                if (dgvList.Columns["status"] != null) dgvList.Columns["status"].HeaderText = "Статус";
            }
            else if (currentView == "payments")
            {
                if (dgvList.Columns["payment_id"] != null) dgvList.Columns["payment_id"].HeaderText = "ID";
                if (dgvList.Columns["receipt_id"] != null) dgvList.Columns["receipt_id"].HeaderText = "ID квитанции";
                if (dgvList.Columns["amount"] != null) dgvList.Columns["amount"].HeaderText = "Сумма";
                if (dgvList.Columns["payment_date"] != null) dgvList.Columns["payment_date"].HeaderText = "Дата";
                if (dgvList.Columns["payment_method"] != null) dgvList.Columns["payment_method"].HeaderText = "Способ";
            }
            else if (currentView == "users")
            {
                if (dgvList.Columns["user_id"] != null) dgvList.Columns["user_id"].HeaderText = "ID";
                if (dgvList.Columns["username"] != null) dgvList.Columns["username"].HeaderText = "Логин";
                if (dgvList.Columns["role_id"] != null) dgvList.Columns["role_id"].HeaderText = "ID роли";
                if (dgvList.Columns["person_id"] != null) dgvList.Columns["person_id"].HeaderText = "ID человека";
            }
            else if (currentView == "operation_log")
            {
                if (dgvList.Columns["log_id"] != null) dgvList.Columns["log_id"].HeaderText = "ID";
                if (dgvList.Columns["table_name"] != null) dgvList.Columns["table_name"].HeaderText = "Таблица";
                if (dgvList.Columns["operation"] != null) dgvList.Columns["operation"].HeaderText = "Операция";
                if (dgvList.Columns["changed_by"] != null) dgvList.Columns["changed_by"].HeaderText = "Кто изменил";
                if (dgvList.Columns["record_id"] != null) dgvList.Columns["record_id"].HeaderText = "ID записи";
                if (dgvList.Columns["change_date"] != null) dgvList.Columns["change_date"].HeaderText = "Дата/время";
            }
        }

        private void DisplayUserInfo()
        {
            lblUserInfo.Text = $"Администратор: {MainForm.CurrentUsername}";
        }

        // Возвращает правильное имя первичного ключа для таблицы
        private string GetPrimaryKeyName(string table)
        {
            switch (table)
            {
                case "apartments": return "apartment_id";
                case "persons": return "person_id";
                case "receipts": return "receipt_id";
                case "payments": return "payment_id";
                case "users": return "user_id";
                // The fallback appends _id, e.g. operation_log gives operation_log_id; the five
                // editable tables are listed explicitly because their key names use the singular
                // form.
                default: return table + "_id";
            }
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // These are the same four read-only names that the drop-down handler disables the
            // buttons for, checked here as well so the handler itself refuses them.
            if (currentView == "v_receipts_full" || currentView == "v_apartment_debt" ||
                currentView == "v_payment_history" || currentView == "operation_log")
            {
                MessageBox.Show("Нельзя добавить запись в представление!");
                return;
            }

            // null stands for no existing row, unlike the edit path, which passes the selected
            // row's key; the grid reloads only when the dialog returns OK.
            EditForm editForm = new EditForm(currentView, null);
            if (editForm.ShowDialog() == DialogResult.OK)
                LoadData();
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (currentView == "v_receipts_full" || currentView == "v_apartment_debt" ||
                currentView == "v_payment_history" || currentView == "operation_log")
            {
                MessageBox.Show("Нельзя редактировать представление!");
                return;
            }

            if (dgvList.CurrentRow == null)
            {
                MessageBox.Show("Выберите запись!");
                return;
            }

            string primaryKeyName = GetPrimaryKeyName(currentView);
            // Reads the key from the selected row by column name, e.g. the person_id cell on
            // persons. MultiSelect is off and FullRowSelect is on, so CurrentRow is the single
            // highlighted row.
            int id = Convert.ToInt32(dgvList.CurrentRow.Cells[primaryKeyName].Value);
            EditForm editForm = new EditForm(currentView, id);
            if (editForm.ShowDialog() == DialogResult.OK)
                LoadData();
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            if (currentView == "v_receipts_full" || currentView == "v_apartment_debt" ||
                currentView == "v_payment_history" || currentView == "operation_log")
            {
                MessageBox.Show("Нельзя удалить запись из представления!");
                return;
            }

            if (dgvList.CurrentRow == null)
            {
                MessageBox.Show("Выберите запись!");
                return;
            }

            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show("Удалить?", "Подтверждение", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                try
                {
                    string primaryKeyName = GetPrimaryKeyName(currentView);
                    int id = Convert.ToInt32(dgvList.CurrentRow.Cells[primaryKeyName].Value);

                    using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
                    {
                        conn.Open();
                        // Only the key value is sent as a parameter; table and column names cannot
                        // be parameters, so they come from currentView and GetPrimaryKeyName.
                        string query = $"DELETE FROM {currentView} WHERE {primaryKeyName} = @id";
                        using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // The grid reloads before the confirmation message, so the removed row is
                    // already gone when the message appears.
                    LoadData();
                    MessageBox.Show("Запись удалена!");
                }
                catch (Exception ex)
                {
                    // A failed connection or DELETE lands here, and the grid is not reloaded.
                    MessageBox.Show("Ошибка: " + ex.Message);
                }
            }
        }

        private void BtnPayments_Click(object sender, EventArgs e)
        {
            // Setting SelectedItem to the matching caption raises CbTables_SelectedIndexChanged
            // when the selection changes, and that handler also sets currentView, updates the edit
            // buttons and loads. The explicit assignment and LoadData cover the case where that
            // caption was already selected.
            currentView = "payments";
            cbTables.SelectedItem = "Управление: Платежи";
            LoadData();
        }

        private void BtnLog_Click(object sender, EventArgs e)
        {
            // Opens the log form modally; the grid is not reloaded afterwards.
            LogForm logForm = new LogForm();
            logForm.ShowDialog();
        }

        private void BtnUsers_Click(object sender, EventArgs e)
        {
            // Same pattern as BtnPayments_Click, for the users table.
            currentView = "users";
            cbTables.SelectedItem = "Управление: Пользователи";
            LoadData();
        }

        private void BtnLogout_Click(object sender, EventArgs e)
        {
            // Closes the application and starts a new process, so no in-memory state from this
            // session, such as MainForm.CurrentUsername, carries over.
            Application.Restart();
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires each button's Click and the drop-down's
        /// SelectedIndexChanged. The grid is read-only with single full-row selection, which the
        /// edit and delete handlers rely on for CurrentRow.
        /// </summary>
        private void InitializeComponent()
        {
            dgvList = new DataGridView();
            cbTables = new ComboBox();
            btnLoad = new Button();
            btnAdd = new Button();
            btnEdit = new Button();
            btnDelete = new Button();
            btnRefresh = new Button();
            btnPayments = new Button();
            btnUsers = new Button();
            btnLogout = new Button();
            lblTitle = new Label();
            lblUserInfo = new Label();
            btnLog = new Button();

            ((System.ComponentModel.ISupportInitialize)(dgvList)).BeginInit();
            SuspendLayout();

            dgvList.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvList.Location = new Point(20, 120);
            dgvList.MultiSelect = false;
            dgvList.Name = "dgvList";
            dgvList.ReadOnly = true;
            dgvList.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvList.Size = new Size(1150, 530);
            dgvList.TabIndex = 13;

            cbTables.DropDownStyle = ComboBoxStyle.DropDownList;
            cbTables.Location = new Point(46, 70);
            cbTables.Name = "cbTables";
            cbTables.Size = new Size(150, 21);
            cbTables.TabIndex = 4;
            cbTables.SelectedIndexChanged += CbTables_SelectedIndexChanged;

            btnLoad.BackColor = Color.LightBlue;
            btnLoad.Location = new Point(240, 70);
            btnLoad.Name = "btnLoad";
            btnLoad.Size = new Size(90, 35);
            btnLoad.TabIndex = 5;
            btnLoad.Text = "Загрузить";
            btnLoad.UseVisualStyleBackColor = false;
            btnLoad.Click += BtnLoad_Click;

            btnAdd.BackColor = Color.LightGreen;
            btnAdd.Location = new Point(336, 70);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new Size(90, 35);
            btnAdd.TabIndex = 6;
            btnAdd.Text = "Добавить";
            btnAdd.UseVisualStyleBackColor = false;
            btnAdd.Click += BtnAdd_Click;

            btnEdit.BackColor = Color.LightYellow;
            btnEdit.Location = new Point(432, 70);
            btnEdit.Name = "btnEdit";
            btnEdit.Size = new Size(90, 35);
            btnEdit.TabIndex = 7;
            btnEdit.Text = "Изменить";
            btnEdit.UseVisualStyleBackColor = false;
            btnEdit.Click += BtnEdit_Click;

            btnDelete.BackColor = Color.LightCoral;
            btnDelete.Location = new Point(537, 70);
            btnDelete.Name = "btnDelete";
            btnDelete.Size = new Size(90, 35);
            btnDelete.TabIndex = 8;
            btnDelete.Text = "Удалить";
            btnDelete.UseVisualStyleBackColor = false;
            btnDelete.Click += BtnDelete_Click;

            btnRefresh.BackColor = Color.LightGray;
            btnRefresh.Location = new Point(633, 70);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(90, 35);
            btnRefresh.TabIndex = 9;
            btnRefresh.Text = "Обновить";
            btnRefresh.UseVisualStyleBackColor = false;
            btnRefresh.Click += BtnRefresh_Click;

            btnPayments.BackColor = Color.LightGoldenrodYellow;
            btnPayments.Location = new Point(738, 70);
            btnPayments.Name = "btnPayments";
            btnPayments.Size = new Size(90, 35);
            btnPayments.TabIndex = 10;
            btnPayments.Text = "Платежи";
            btnPayments.UseVisualStyleBackColor = false;
            btnPayments.Click += BtnPayments_Click;

            btnUsers.BackColor = Color.Lavender;
            btnUsers.Location = new Point(834, 70);
            btnUsers.Name = "btnUsers";
            btnUsers.Size = new Size(100, 35);
            btnUsers.TabIndex = 11;
            btnUsers.Text = "Пользователи";
            btnUsers.UseVisualStyleBackColor = false;
            btnUsers.Click += BtnUsers_Click;

            btnLog.BackColor = Color.LightSteelBlue;
            btnLog.Location = new Point(940, 70);
            btnLog.Name = "btnLog";
            btnLog.Size = new Size(120, 35);
            btnLog.TabIndex = 14;
            btnLog.Text = "Журнал операций";
            btnLog.UseVisualStyleBackColor = false;
            btnLog.Click += BtnLog_Click;

            btnLogout.BackColor = Color.IndianRed;
            btnLogout.ForeColor = Color.White;
            btnLogout.Location = new Point(1080, 12);
            btnLogout.Name = "btnLogout";
            btnLogout.Size = new Size(90, 35);
            btnLogout.TabIndex = 12;
            btnLogout.Text = "Выход";
            btnLogout.UseVisualStyleBackColor = false;
            btnLogout.Click += BtnLogout_Click;

            lblTitle.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            lblTitle.ForeColor = Color.DarkBlue;
            lblTitle.Location = new Point(20, 20);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(700, 40);
            lblTitle.TabIndex = 1;
            lblTitle.Text = "Система учёта ЖКХ (Администратор)";

            lblUserInfo.Location = new Point(657, 24);
            lblUserInfo.Name = "lblUserInfo";
            lblUserInfo.Size = new Size(300, 30);
            lblUserInfo.TabIndex = 2;
            lblUserInfo.TextAlign = ContentAlignment.MiddleRight;

            BackColor = Color.WhiteSmoke;
            ClientSize = new Size(1184, 661);
            Controls.Add(btnLog);
            Controls.Add(lblTitle);
            Controls.Add(lblUserInfo);
            Controls.Add(cbTables);
            Controls.Add(btnLoad);
            Controls.Add(btnAdd);
            Controls.Add(btnEdit);
            Controls.Add(btnDelete);
            Controls.Add(btnRefresh);
            Controls.Add(btnPayments);
            Controls.Add(btnUsers);
            Controls.Add(btnLogout);
            Controls.Add(dgvList);
            Name = "AdminForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ЖКХ - Администратор";

            ((System.ComponentModel.ISupportInitialize)(dgvList)).EndInit();
            ResumeLayout(false);
        }
    }
}

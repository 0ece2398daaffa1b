/*
 * Shows the operation log in a read-only grid. The newest 500 entries by change_date are loaded
 * when the form opens and again on each Refresh click, using the connection string that MainForm
 * holds.
 */
using System;
using System.Windows.Forms;
using Npgsql;
using System.Data;

namespace ZhkhApp
{
    public class LogForm : Form
    {
        private DataGridView dgvLog;
        private Button btnRefresh;
        private Button btnClose;
        private Label lblTitle;

        public LogForm()
        {
            InitializeComponent();
            LoadLog();
        }

        /// <summary>
        /// The grid's columns are generated when the DataTable is bound, so header texts can be
        /// renamed only afterwards, and each null check skips a column the query did not return. A
        /// load error shows a message and leaves the grid as it was.
        /// </summary>
        private void LoadLog()
        {
            try
            {
                string sql = @"
                    SELECT log_id, table_name, operation, changed_by, record_id, change_date
                    FROM operation_log
                    ORDER BY change_date DESC
                    LIMIT 500";

                using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();
                    using (var adapter = new NpgsqlDataAdapter(sql, conn))
                    {
                        var dt = new DataTable();
                        adapter.Fill(dt);
                        dgvLog.DataSource = dt;
                    }
                }

                // Переименование колонок
                if (dgvLog.Columns["log_id"] != null) dgvLog.Columns["log_id"].HeaderText = "ID";
                if (dgvLog.Columns["table_name"] != null) dgvLog.Columns["table_name"].HeaderText = "Таблица";
                if (dgvLog.Columns["operation"] != null) dgvLog.Columns["operation"].HeaderText = "Операция";
                if (dgvLog.Columns["changed_by"] != null) dgvLog.Columns["changed_by"].HeaderText = "Пользователь";
                if (dgvLog.Columns["record_id"] != null) dgvLog.Columns["record_id"].HeaderText = "ID записи";
                if (dgvLog.Columns["change_date"] != null) dgvLog.Columns["change_date"].HeaderText = "Дата/время";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки журнала: " + ex.Message);
            }
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            // Re-runs the query and rebinds, replacing all rows.
            LoadLog();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Builds the title, grid and buttons at fixed positions in a 1000 by 500 window.
        /// </summary>
        private void InitializeComponent()
        {
            this.dgvLog = new DataGridView();
            this.btnRefresh = new Button();
            this.btnClose = new Button();
            this.lblTitle = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgvLog)).BeginInit();
            this.SuspendLayout();

            this.Text = "Журнал операций";
            this.Size = new System.Drawing.Size(1000, 500);
            this.StartPosition = FormStartPosition.CenterScreen;

            this.lblTitle.Text = "Журнал изменений квитанций";
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Location = new System.Drawing.Point(20, 20);
            this.lblTitle.Size = new System.Drawing.Size(400, 30);

            this.dgvLog.Location = new System.Drawing.Point(20, 60);
            this.dgvLog.Size = new System.Drawing.Size(950, 380);
            this.dgvLog.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvLog.ReadOnly = true;

            this.btnRefresh.Text = "Обновить";
            this.btnRefresh.Location = new System.Drawing.Point(800, 450);
            this.btnRefresh.Size = new System.Drawing.Size(80, 30);
            this.btnRefresh.Click += new EventHandler(this.BtnRefresh_Click);

            this.btnClose.Text = "Закрыть";
            this.btnClose.Location = new System.Drawing.Point(890, 450);
            this.btnClose.Size = new System.Drawing.Size(80, 30);
            this.btnClose.Click += new EventHandler(this.BtnClose_Click);

            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.dgvLog);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.btnClose);
            ((System.ComponentModel.ISupportInitialize)(this.dgvLog)).EndInit();
            this.ResumeLayout(false);
        }
    }
}

using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Npgsql;

namespace ZhkhApp
{
    public class ReportForm : Form
    {
        private DataGridView dgvDebt;
        private DataGridView dgvPayments;
        private DataGridView dgvReceipts;
        private Label lblTitle;
        /// <summary>
        /// Shows the sum of current_debt over the rows currently bound to dgvDebt.
        /// </summary>
        private Label lblTotalDebt;

        /// <summary>
        /// Totals line for the receipts tab, rewritten on each LoadReceiptsReport run.
        /// </summary>
        private Label lblSummary;
        /// <summary>
        /// Only the year and month of these two pickers reach the receipts query; the day part is
        /// ignored.
        /// </summary>
        private DateTimePicker dtpStartDate;
        private DateTimePicker dtpEndDate;
        private Button btnGenerateReport;
        private Button btnRefreshDebt;
        private Button btnRefreshPayments;
        private Button btnClose;
        private TabControl tabControl;
        private TabPage tabDebt;
        private TabPage tabPayments;
        private TabPage tabReceipts;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent has to run first, because both loaders write to grids and labels
        /// that it creates.
        /// </summary>
        public ReportForm()
        {
            InitializeComponent();
            LoadDebtReport();
            LoadPaymentHistory();
        }

        /// <summary>
        /// Lists only apartments whose current_debt is above zero, largest first, and writes their
        /// total into lblTotalDebt.
        /// </summary>
        private void LoadDebtReport()
        {
            try
            {
                string query = @"
                    SELECT apt_number, address, total_accrued, total_paid, current_debt
                    FROM v_apartment_debt
                    WHERE current_debt > 0
                    ORDER BY current_debt DESC";

                using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();

                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, conn))
                    {
                        DataTable dt = new DataTable();
                        adapter.Fill(dt);
                        dgvDebt.DataSource = dt;

                        // The total is summed from the DataTable, not the grid. With no debtors
                        // the loop does not run and the label reads 0.00.
                        decimal total = 0;
                        foreach (DataRow row in dt.Rows)
                        {
                            total += Convert.ToDecimal(row["current_debt"]);
                        }
                        lblTotalDebt.Text = $"Общая задолженность: {total:F2} руб.";
                    }
                }

                // Headers are renamed only after binding, because the grid generates its columns
                // from the DataTable when DataSource is set.
                SetDebtHeaders();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки отчёта по задолженности: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches the 100 most recent payments by payment_date, so older payments never appear in
        /// this tab.
        /// </summary>
        private void LoadPaymentHistory()
        {
            try
            {
                string query = @"
                    SELECT apt_number, payer_name, period_month, period_year, 
                           payment_date, amount, payment_method
                    FROM v_payment_history
                    ORDER BY payment_date DESC
                    LIMIT 100";

                using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();

                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, conn))
                    {
                        DataTable dt = new DataTable();
                        adapter.Fill(dt);
                        dgvPayments.DataSource = dt;
                    }
                }

                SetPaymentHeaders();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки истории платежей: " + ex.Message);
            }
        }

        /// <summary>
        /// Months are compared as one number, year * 12 + month, so a range can cross a year
        /// boundary. For example, March 2024 gives 2024*12+3 = 24291, and December 2023 gives
        /// 24288, one below January 2024 at 24289. BETWEEN makes both end months inclusive, and a
        /// start later than the end returns no rows.
        /// </summary>
        private void LoadReceiptsReport(DateTime startDate, DateTime endDate)
        {
            try
            {
                string query = @"
                    SELECT receipt_id, apt_number, full_address, period_month, period_year,
                           total_sum, penalty, total_with_penalty, status, remaining_amount
                    FROM v_receipts_full
                    WHERE period_year * 12 + period_month BETWEEN @startPeriod AND @endPeriod
                    ORDER BY period_year DESC, period_month DESC";

                using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();

                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, conn))
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@startPeriod", startDate.Year * 12 + startDate.Month);
                        adapter.SelectCommand.Parameters.AddWithValue("@endPeriod", endDate.Year * 12 + endDate.Month);

                        DataTable dt = new DataTable();
                        adapter.Fill(dt);
                        dgvReceipts.DataSource = dt;
                    }
                }

                SetReceiptHeaders();

                // These three totals are read from the bound grid rows after binding, using the
                // total_sum, penalty and remaining_amount columns.
                decimal totalAccrued = 0;
                decimal totalPenalty = 0;
                decimal totalDebt = 0;
                foreach (DataGridViewRow row in dgvReceipts.Rows)
                {
                    totalAccrued += Convert.ToDecimal(row.Cells["total_sum"].Value);
                    totalPenalty += Convert.ToDecimal(row.Cells["penalty"].Value);
                    totalDebt += Convert.ToDecimal(row.Cells["remaining_amount"].Value);
                }
                lblSummary.Text = $"Итого начислено: {totalAccrued:F2} руб. | Пени: {totalPenalty:F2} руб. | Задолженность: {totalDebt:F2} руб.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки отчёта: " + ex.Message);
            }
        }

        // Установка русских заголовков для задолженности
        private void SetDebtHeaders()
        {
            // Each column lookup is null-checked, so a column the view does not return is skipped
            // instead of throwing.
            if (dgvDebt.Columns["apt_number"] != null)
                dgvDebt.Columns["apt_number"].HeaderText = "Квартира";
            if (dgvDebt.Columns["address"] != null)
                dgvDebt.Columns["address"].HeaderText = "Адрес";
            if (dgvDebt.Columns["total_accrued"] != null)
                dgvDebt.Columns["total_accrued"].HeaderText = "Начислено, руб";
            if (dgvDebt.Columns["total_paid"] != null)
                dgvDebt.Columns["total_paid"].HeaderText = "Оплачено, руб";
            if (dgvDebt.Columns["current_debt"] != null)
                dgvDebt.Columns["current_debt"].HeaderText = "Задолженность, руб";
        }

        // Установка русских заголовков для истории платежей
        private void SetPaymentHeaders()
        {
            // Uses the same null-checked pattern; the names must match the columns selected in
            // LoadPaymentHistory.
            if (dgvPayments.Columns["apt_number"] != null)
                dgvPayments.Columns["apt_number"].HeaderText = "Квартира";
            if (dgvPayments.Columns["payer_name"] != null)
                dgvPayments.Columns["payer_name"].HeaderText = "Плательщик";
            if (dgvPayments.Columns["period_month"] != null)
                dgvPayments.Columns["period_month"].HeaderText = "Месяц";
            if (dgvPayments.Columns["period_year"] != null)
                dgvPayments.Columns["period_year"].HeaderText = "Год";
            if (dgvPayments.Columns["payment_date"] != null)
                dgvPayments.Columns["payment_date"].HeaderText = "Дата оплаты";
            if (dgvPayments.Columns["amount"] != null)
                dgvPayments.Columns["amount"].HeaderText = "Сумма, руб";
            if (dgvPayments.Columns["payment_method"] != null)
                dgvPayments.Columns["payment_method"].HeaderText = "Способ оплаты";
        }

        // Установка русских заголовков для квитанций
        private void SetReceiptHeaders()
        {
            // The names must match the columns selected in LoadReceiptsReport, including
            // remaining_amount, which the totals loop also reads.
            if (dgvReceipts.Columns["receipt_id"] != null)
                dgvReceipts.Columns["receipt_id"].HeaderText = "№";
            if (dgvReceipts.Columns["apt_number"] != null)
                dgvReceipts.Columns["apt_number"].HeaderText = "Квартира";
            if (dgvReceipts.Columns["full_address"] != null)
                dgvReceipts.Columns["full_address"].HeaderText = "Адрес";
            if (dgvReceipts.Columns["period_month"] != null)
                dgvReceipts.Columns["period_month"].HeaderText = "Месяц";
            if (dgvReceipts.Columns["period_year"] != null)
                dgvReceipts.Columns["period_year"].HeaderText = "Год";
            if (dgvReceipts.Columns["total_sum"] != null)
                dgvReceipts.Columns["total_sum"].HeaderText = "Сумма, руб";
            if (dgvReceipts.Columns["penalty"] != null)
                dgvReceipts.Columns["penalty"].HeaderText = "Пени, руб";
            if (dgvReceipts.Columns["total_with_penalty"] != null)
                dgvReceipts.Columns["total_with_penalty"].HeaderText = "Итого, руб";
            if (dgvReceipts.Columns["status"] != null)
                dgvReceipts.Columns["status"].HeaderText = "Статус";
            if (dgvReceipts.Columns["remaining_amount"] != null)
                dgvReceipts.Columns["remaining_amount"].HeaderText = "Остаток, руб";
        }
        
        // Обработчики событий
        private void BtnGenerateReport_Click(object sender, EventArgs e)
        {
            // Passes the full DateTime values; LoadReceiptsReport keeps only their year and month.
            DateTime startDate = dtpStartDate.Value;
            DateTime endDate = dtpEndDate.Value;
            LoadReceiptsReport(startDate, endDate);
        }

        private void BtnRefreshDebt_Click(object sender, EventArgs e)
        {
            // Reruns the full query and binds a new DataTable, replacing the old one instead of
            // merging into it.
            LoadDebtReport();
        }

        private void BtnRefreshPayments_Click(object sender, EventArgs e)
        {
            LoadPaymentHistory();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        // Освобождение ресурсов
        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only during explicit disposal, and it is skipped
            // when it was never created.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tab layout in code. Each grid fills its tab page. A tab's label and refresh
        /// button are added before its grid, so they are drawn in front of it, because earlier
        /// entries in a Controls collection sit higher in the z-order.
        /// </summary>
        private void InitializeComponent()
        {
            this.dgvDebt = new DataGridView();
            this.dgvPayments = new DataGridView();
            this.dgvReceipts = new DataGridView();
            this.lblTitle = new Label();
            this.lblTotalDebt = new Label();
            this.lblSummary = new Label();
            this.dtpStartDate = new DateTimePicker();
            this.dtpEndDate = new DateTimePicker();
            this.btnGenerateReport = new Button();
            this.btnRefreshDebt = new Button();
            this.btnRefreshPayments = new Button();
            this.btnClose = new Button();
            this.tabControl = new TabControl();
            this.tabDebt = new TabPage();
            this.tabPayments = new TabPage();
            this.tabReceipts = new TabPage();
            ((System.ComponentModel.ISupportInitialize)this.dgvDebt).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.dgvPayments).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.dgvReceipts).BeginInit();
            this.tabControl.SuspendLayout();
            this.tabDebt.SuspendLayout();
            this.tabPayments.SuspendLayout();
            this.tabReceipts.SuspendLayout();
            this.SuspendLayout();

            // Заголовок
            this.lblTitle.Text = "Аналитические отчёты ЖКХ";
            this.lblTitle.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            this.lblTitle.Location = new Point(20, 20);
            this.lblTitle.Size = new Size(400, 40);
            this.lblTitle.ForeColor = Color.DarkBlue;
            
            this.btnClose.Text = "Закрыть";
            this.btnClose.Location = new Point(850, 25);
            this.btnClose.Size = new Size(100, 35);
            this.btnClose.BackColor = Color.LightCoral;
            this.btnClose.Click += BtnClose_Click;
            
            this.tabControl.Location = new Point(20, 80);
            this.tabControl.Size = new Size(960, 520);
            
            // ============================================
            // Вкладка 1: Задолженность
            // ============================================
            tabDebt.Text = "Задолженность по квартирам";
            dgvDebt.Dock = DockStyle.Fill;
            dgvDebt.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvDebt.ReadOnly = true; 
            
            tabDebt.Controls.Add(lblTotalDebt);
            lblTotalDebt.Location = new Point(10, 440);
            lblTotalDebt.Size = new Size(400, 30);
            lblTotalDebt.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            
            btnRefreshDebt.Text = "Обновить";
            btnRefreshDebt.Location = new Point(800, 440);
            btnRefreshDebt.Size = new Size(120, 30);
            btnRefreshDebt.Click += BtnRefreshDebt_Click;
            tabDebt.Controls.Add(btnRefreshDebt);
            tabDebt.Controls.Add(dgvDebt);
            
            // ============================================
            // Вкладка 2: История платежей
            // ============================================
            tabPayments.Text = "История платежей";
            dgvPayments.Dock = DockStyle.Fill;
            dgvPayments.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvPayments.ReadOnly = true; 
            
            btnRefreshPayments.Text = "Обновить";
            btnRefreshPayments.Location = new Point(800, 440);
            btnRefreshPayments.Size = new Size(120, 30);
            btnRefreshPayments.Click += BtnRefreshPayments_Click;
            tabPayments.Controls.Add(btnRefreshPayments);
            tabPayments.Controls.Add(dgvPayments);
            
            // ============================================
            // Вкладка 3: Квитанции за период
            // ============================================
            tabReceipts.Text = "Квитанции за период";
            dgvReceipts.Dock = DockStyle.Fill;
            dgvReceipts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvReceipts.ReadOnly = true;
            
            tabReceipts.Controls.Add(lblSummary);
            tabReceipts.Controls.Add(dtpStartDate);
            tabReceipts.Controls.Add(dtpEndDate);
            tabReceipts.Controls.Add(btnGenerateReport);
            tabReceipts.Controls.Add(dgvReceipts);
            
            dtpStartDate.Location = new Point(10, 10);
            dtpStartDate.Size = new Size(120, 25);
            dtpStartDate.Value = new DateTime(2024, 1, 1);
            
            dtpEndDate.Location = new Point(140, 10);
            dtpEndDate.Size = new Size(120, 25);
            dtpEndDate.Value = DateTime.Now;
            
            btnGenerateReport.Text = "Сформировать";
            btnGenerateReport.Location = new Point(270, 8);
            btnGenerateReport.Size = new Size(120, 30);
            btnGenerateReport.Click += BtnGenerateReport_Click;
            
            lblSummary.Location = new Point(10, 450);
            lblSummary.Size = new Size(600, 30);
            lblSummary.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            
            // Добавляем вкладки
            tabControl.Controls.Add(tabDebt);
            tabControl.Controls.Add(tabPayments);
            tabControl.Controls.Add(tabReceipts);
            
            // Настройки формы
            this.Text = "ЖКХ - Отчёты";
            this.Size = new Size(1020, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.WhiteSmoke;
            
            this.Controls.Add(lblTitle);
            this.Controls.Add(btnClose);
            this.Controls.Add(tabControl);

            ((System.ComponentModel.ISupportInitialize)this.dgvDebt).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.dgvPayments).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.dgvReceipts).EndInit();
            this.tabControl.ResumeLayout(false);
            this.tabDebt.ResumeLayout(false);
            this.tabPayments.ResumeLayout(false);
            this.tabReceipts.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}

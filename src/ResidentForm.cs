/*
 * Gives a signed-in resident a read-only list of the receipts issued to their person record, along
 * with a debt total, today's penalty for the selected receipt, and a way to pay. The user id is
 * taken from MainForm when the form is built. LoadReceipts fills the grid, and CalculateTotalDebt
 * then sums its debt column; these two run together again after a refresh and after a successful
 * payment. Each row selection asks the database for the current penalty on that receipt.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Npgsql;

namespace ZhkhApp
{
    public class ResidentForm : Form
    {
        /// <summary>
        /// Copied once from MainForm.CurrentUserId in the constructor. It filters the receipts and
        /// is passed on to PaymentForm.
        /// </summary>
        private int userId;
        private DataGridView dgvReceipts;
        private Button btnPay;
        private Button btnRefresh;
        private Button btnLogout;
        private Label lblTitle;
        private Label lblUserInfo;
        private Label lblTotalDebt;
        private Label lblPenaltyInfo;
        /// <summary>
        /// Last debt total computed from the grid; CalculateTotalDebt resets it to zero before
        /// summing.
        /// </summary>
        private decimal totalDebt = 0;
        private System.ComponentModel.IContainer components = null;

        public ResidentForm()
        {
            InitializeComponent();
            // Set before LoadReceipts, whose query binds this value as @userId.
            this.userId = MainForm.CurrentUserId;
            
            LoadReceipts();
            // Must come after LoadReceipts, because it reads the grid rows that the load has just
            // bound.
            CalculateTotalDebt();
            DisplayUserInfo();
        }

        /// <summary>
        /// Selects receipts whose issued_to_person_id matches the person linked to this user,
        /// newest period first. remaining_amount is aliased to debt, and the header setup, the debt
        /// total and the pay button all look up the column by that name.
        /// </summary>
        private void LoadReceipts()
        {
            try
            {
                // Данные таблицы берутся из view v_receipts_full
                string query = @"
                    SELECT receipt_id, apt_number, period_month, period_year, 
                           total_sum, penalty, total_with_penalty, status, remaining_amount AS debt
                    FROM v_receipts_full
                    WHERE receipt_id IN (SELECT r.receipt_id FROM receipts r
                                         JOIN users u ON u.person_id = r.issued_to_person_id
                                         WHERE u.user_id = @userId)
                    ORDER BY period_year DESC, period_month DESC";

                using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();

                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(query, conn))
                    {
                        adapter.SelectCommand.Parameters.AddWithValue("@userId", userId);
                        DataTable dt = new DataTable();
                        adapter.Fill(dt);
                        dgvReceipts.DataSource = dt;
                    }
                }

                SetRussianHeaders();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки: " + ex.Message);
            }
        }

        private void SetRussianHeaders()
        {
            if (dgvReceipts.Columns["receipt_id"] != null)
                dgvReceipts.Columns["receipt_id"].HeaderText = "№";
            if (dgvReceipts.Columns["apt_number"] != null)
                dgvReceipts.Columns["apt_number"].HeaderText = "Квартира";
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
            if (dgvReceipts.Columns["debt"] != null)
                dgvReceipts.Columns["debt"].HeaderText = "Задолженность, руб";
        }

        private void CalculateTotalDebt()
        {
            // Rows whose debt cell has a null Value are skipped. For example, debts of 150.50 and
            // 0 give 150.50, shown in red; a total of zero turns the label green.
            totalDebt = 0;
            foreach (DataGridViewRow row in dgvReceipts.Rows)
            {
                if (row.Cells["debt"]?.Value != null)
                {
                    totalDebt += Convert.ToDecimal(row.Cells["debt"].Value);
                }
            }
            lblTotalDebt.Text = $"Общая задолженность: {totalDebt:F2} руб.";
            lblTotalDebt.ForeColor = totalDebt > 0 ? Color.Red : Color.Green;
        }

        // ПЕРЕРАСЧЁТ ПЕНИ ДЛЯ ВЫБРАННОЙ КВИТАНЦИИ
        private void ShowPenaltyForSelectedReceipt()
        {
            // When the grid has no current row, the method returns and the label keeps its
            // previous text.
            if (dgvReceipts.CurrentRow == null) return;

            int receiptId = Convert.ToInt32(dgvReceipts.CurrentRow.Cells["receipt_id"].Value);
            decimal penalty = CalculatePenalty(receiptId);
            lblPenaltyInfo.Text = $"Пени на сегодня: {penalty:F2} руб.";
        }

        // РАСЧЁТ ПЕНИ 
        private decimal CalculatePenalty(int receiptId)
        {
            // Используем специальную функцию PostgreSQL
            string query = "SELECT calculate_penalty(@receiptId, CURRENT_DATE)";
    
            // Opens a new connection on each call. The database function calculate_penalty works
            // out the amount for this receipt as of the server's CURRENT_DATE, and a SQL NULL
            // result is turned into 0.
            using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@receiptId", receiptId);
                    object result = cmd.ExecuteScalar();
                    return result != DBNull.Value ? Convert.ToDecimal(result) : 0;
                }
            }
        }

        private void DisplayUserInfo()
        {
            lblUserInfo.Text = "Житель: " + MainForm.CurrentUserFullName;
        }

        // ОБРАБОТЧИКИ СОБЫТИЙ
        
        private void BtnPay_Click(object sender, EventArgs e)
        {
            if (dgvReceipts.CurrentRow == null)
            {
                MessageBox.Show("Выберите квитанцию для оплаты!");
                return;
            }

            // PaymentForm receives total_with_penalty as the amount; the debt value only decides
            // whether a payment may start.
            int receiptId = Convert.ToInt32(dgvReceipts.CurrentRow.Cells["receipt_id"].Value);
            decimal debtAmount = Convert.ToDecimal(dgvReceipts.CurrentRow.Cells["total_with_penalty"].Value);
            decimal remainingAmount = Convert.ToDecimal(dgvReceipts.CurrentRow.Cells["debt"].Value);

            // A zero or negative remaining amount means nothing is owed, so the payment dialog is
            // not opened.
            if (remainingAmount <= 0)
            {
                MessageBox.Show("Эта квитанция уже оплачена!");
                return;
            }

            PaymentForm paymentForm = new PaymentForm(receiptId, debtAmount, userId);
            // Only an OK result reloads the grid and recomputes the total; any other result leaves
            // the view as it was.
            if (paymentForm.ShowDialog() == DialogResult.OK)
            {
                LoadReceipts();
                CalculateTotalDebt();
                MessageBox.Show("Оплата прошла успешно!");
            }
        }
        
        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            LoadReceipts();
            CalculateTotalDebt();
        }

        private void BtnLogout_Click(object sender, EventArgs e)
        {
            // Restarts the whole application instead of closing this form, so the program begins
            // again from its entry point.
            Application.Restart();
        }
        
        /// <summary>
        /// Every selection change costs one database round trip through CalculatePenalty.
        /// </summary>
        private void dgvReceipts_SelectionChanged(object sender, EventArgs e)
        {
            ShowPenaltyForSelectedReceipt();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Full-row, single selection with read-only cells means one highlighted receipt at a time,
        /// the CurrentRow that the pay button and the penalty lookup read.
        /// </summary>
        private void InitializeComponent()
        {
            this.dgvReceipts = new DataGridView();
            this.btnPay = new Button();
            this.btnRefresh = new Button();
            this.btnLogout = new Button();
            this.lblTitle = new Label();
            this.lblUserInfo = new Label();
            this.lblTotalDebt = new Label();
            this.lblPenaltyInfo = new Label();
            ((System.ComponentModel.ISupportInitialize)this.dgvReceipts).BeginInit();
            this.SuspendLayout();

            // DataGridView
            this.dgvReceipts.Location = new Point(20, 110);
            this.dgvReceipts.Size = new Size(850, 400);
            this.dgvReceipts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dgvReceipts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvReceipts.MultiSelect = false;
            this.dgvReceipts.ReadOnly = true;
            this.dgvReceipts.SelectionChanged += dgvReceipts_SelectionChanged;

            // Кнопка оплаты
            this.btnPay.Text = "Оплатить выбранную квитанцию";
            this.btnPay.Location = new Point(20, 520);
            this.btnPay.Size = new Size(200, 40);
            this.btnPay.BackColor = Color.LightGreen;
            this.btnPay.Click += BtnPay_Click;

            // Кнопка обновления
            this.btnRefresh.Text = "Обновить";
            this.btnRefresh.Location = new Point(240, 520);
            this.btnRefresh.Size = new Size(100, 40);
            this.btnRefresh.BackColor = Color.LightGray;
            this.btnRefresh.Click += BtnRefresh_Click;

            // Кнопка выхода
            this.btnLogout.Text = "Выход";
            this.btnLogout.Location = new Point(770, 520);
            this.btnLogout.Size = new Size(100, 40);
            this.btnLogout.BackColor = Color.IndianRed;
            this.btnLogout.ForeColor = Color.White;
            this.btnLogout.Click += BtnLogout_Click;

            // Заголовок
            this.lblTitle.Text = "Личный кабинет ЖКХ";
            this.lblTitle.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            this.lblTitle.Location = new Point(20, 20);
            this.lblTitle.Size = new Size(400, 40);
            this.lblTitle.ForeColor = Color.DarkBlue;

            this.lblUserInfo.Location = new Point(600, 25);
            this.lblUserInfo.Size = new Size(250, 30);
            this.lblUserInfo.TextAlign = ContentAlignment.MiddleRight;

            // Метка задолженности
            this.lblTotalDebt.Text = "Общая задолженность: 0 руб.";
            this.lblTotalDebt.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            this.lblTotalDebt.Location = new Point(20, 70);
            this.lblTotalDebt.Size = new Size(400, 30);
            this.lblTotalDebt.ForeColor = Color.Red;
            
            // Метка пени
            this.lblPenaltyInfo.Text = "Пени по выбранной квитанции: 0 руб.";
            this.lblPenaltyInfo.Font = new Font("Segoe UI", 10, FontStyle.Regular);
            this.lblPenaltyInfo.Location = new Point(20, 565);
            this.lblPenaltyInfo.Size = new Size(350, 25);
            this.lblPenaltyInfo.ForeColor = Color.DarkRed;

            // Форма
            this.Text = "ЖКХ - Личный кабинет";
            this.Size = new Size(900, 620);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.WhiteSmoke;

            this.Controls.Add(lblTitle);
            this.Controls.Add(lblUserInfo);
            this.Controls.Add(lblTotalDebt);
            this.Controls.Add(lblPenaltyInfo);
            this.Controls.Add(dgvReceipts);
            this.Controls.Add(btnPay);
            this.Controls.Add(btnRefresh);
            this.Controls.Add(btnLogout);

            ((System.ComponentModel.ISupportInitialize)this.dgvReceipts).EndInit();
            this.ResumeLayout(false);
        }
    }
}

/*
 * Shows the operator's receipt list and routes each button to a reload or a modal dialog. On
 * construction the controls are built first, then the grid is filled from the receipts view, then
 * the label is set from the session username kept in MainForm. Adding a receipt, taking a payment
 * and editing all go through OpenEditForm, which reloads the grid only when the dialog returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZhkhApp
{
    public class OperatorForm : Form
    {
        private DataGridView dgvReceipts;
        private Button btnAdd, btnEdit, btnPayment, btnRefresh, btnReports, btnLogout;
        private Label lblTitle, lblUserInfo;

        public OperatorForm()
        {
            InitializeComponent();
            LoadData();
            DisplayUserInfo();
        }

        private void LoadData()
        {
            try
            {
                // Binding the result replaces the grid's columns and rows, and BtnEdit_Click
                // depends on a receipt_id column being among them.
                dgvReceipts.DataSource = DatabaseHelper.ExecuteQuery("SELECT * FROM v_receipts_full ORDER BY receipt_id");
            }
            catch (Exception ex)
            {
                // A failed query leaves the previously bound rows on screen and only reports the
                // message.
                MessageBox.Show("Ошибка: " + ex.Message);
            }
        }

        private void DisplayUserInfo()
        {
            lblUserInfo.Text = $"Оператор: {MainForm.CurrentUsername}";
        }

        private void OpenEditForm(string table, int? id)
        {
            EditForm editForm = new EditForm(table, id);
            // Closing the dialog without OK leaves the grid unchanged.
            if (editForm.ShowDialog() == DialogResult.OK)
                LoadData();
        }

        private void BtnAdd_Click(object sender, EventArgs e) => OpenEditForm("receipts", null);
        private void BtnPayment_Click(object sender, EventArgs e) => OpenEditForm("payments", null);
        private void BtnRefresh_Click(object sender, EventArgs e) => LoadData();

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            // CurrentRow is null when the grid holds no rows, so editing needs a selection first.
            if (dgvReceipts.CurrentRow == null)
            {
                MessageBox.Show("Выберите запись!");
                return;
            }

            OpenEditForm("receipts", Convert.ToInt32(dgvReceipts.CurrentRow.Cells["receipt_id"].Value));
        }

        private void BtnReports_Click(object sender, EventArgs e)
        {
            ReportForm reportForm = new ReportForm();
            reportForm.ShowDialog();
        }

        private void BtnLogout_Click(object sender, EventArgs e)
        {
            // Restart relaunches the process, so the static session fields are dropped with it
            // rather than cleared.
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

        private void InitializeComponent()
        {
            dgvReceipts = new DataGridView();
            btnAdd = new Button();
            btnEdit = new Button();
            btnPayment = new Button();
            btnRefresh = new Button();
            btnReports = new Button();
            btnLogout = new Button();
            lblTitle = new Label();
            lblUserInfo = new Label();

            ((System.ComponentModel.ISupportInitialize)(dgvReceipts)).BeginInit();
            SuspendLayout();

            dgvReceipts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvReceipts.Location = new Point(20, 120);
            dgvReceipts.MultiSelect = false;
            dgvReceipts.Name = "dgvReceipts";
            dgvReceipts.ReadOnly = true;
            dgvReceipts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgvReceipts.Size = new Size(1150, 530);
            dgvReceipts.TabIndex = 9;

            btnAdd.BackColor = Color.LightGreen;
            btnAdd.Location = new Point(20, 70);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new Size(130, 35);
            btnAdd.TabIndex = 3;
            btnAdd.Text = "Новая квитанция";
            btnAdd.UseVisualStyleBackColor = false;
            btnAdd.Click += BtnAdd_Click;

            btnEdit.BackColor = Color.LightYellow;
            btnEdit.Location = new Point(156, 70);
            btnEdit.Name = "btnEdit";
            btnEdit.Size = new Size(90, 35);
            btnEdit.TabIndex = 4;
            btnEdit.Text = "Изменить";
            btnEdit.UseVisualStyleBackColor = false;
            btnEdit.Click += BtnEdit_Click;

            btnPayment.BackColor = Color.LightGoldenrodYellow;
            btnPayment.Location = new Point(252, 70);
            btnPayment.Name = "btnPayment";
            btnPayment.Size = new Size(120, 35);
            btnPayment.TabIndex = 5;
            btnPayment.Text = "Принять платёж";
            btnPayment.UseVisualStyleBackColor = false;
            btnPayment.Click += BtnPayment_Click;

            btnRefresh.BackColor = Color.LightGray;
            btnRefresh.Location = new Point(378, 70);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(90, 35);
            btnRefresh.TabIndex = 6;
            btnRefresh.Text = "Обновить";
            btnRefresh.UseVisualStyleBackColor = false;
            btnRefresh.Click += BtnRefresh_Click;

            btnReports.BackColor = Color.LightSteelBlue;
            btnReports.Location = new Point(474, 70);
            btnReports.Name = "btnReports";
            btnReports.Size = new Size(90, 35);
            btnReports.TabIndex = 7;
            btnReports.Text = "Отчёты";
            btnReports.UseVisualStyleBackColor = false;
            btnReports.Click += BtnReports_Click;

            btnLogout.BackColor = Color.IndianRed;
            btnLogout.ForeColor = Color.White;
            btnLogout.Location = new Point(1080, 12);
            btnLogout.Name = "btnLogout";
            btnLogout.Size = new Size(90, 35);
            btnLogout.TabIndex = 8;
            btnLogout.Text = "Выход";
            btnLogout.UseVisualStyleBackColor = false;
            btnLogout.Click += BtnLogout_Click;

            lblTitle.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            lblTitle.ForeColor = Color.DarkBlue;
            lblTitle.Location = new Point(20, 20);
            lblTitle.Name = "lblTitle";
            lblTitle.Size = new Size(700, 40);
            lblTitle.TabIndex = 1;
            lblTitle.Text = "Система учёта ЖКХ (Оператор)";

            lblUserInfo.Location = new Point(657, 24);
            lblUserInfo.Name = "lblUserInfo";
            lblUserInfo.Size = new Size(300, 30);
            lblUserInfo.TabIndex = 2;
            lblUserInfo.TextAlign = ContentAlignment.MiddleRight;

            BackColor = Color.WhiteSmoke;
            ClientSize = new Size(1184, 661);
            Controls.Add(lblTitle);
            Controls.Add(lblUserInfo);
            Controls.Add(btnAdd);
            Controls.Add(btnEdit);
            Controls.Add(btnPayment);
            Controls.Add(btnRefresh);
            Controls.Add(btnReports);
            Controls.Add(btnLogout);
            Controls.Add(dgvReceipts);
            Name = "OperatorForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ЖКХ - Оператор";

            ((System.ComponentModel.ISupportInitialize)(dgvReceipts)).EndInit();
            ResumeLayout(false);
        }
    }
}

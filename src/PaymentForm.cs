/*
 * A WinForms dialog for paying one receipt. The constructor reads the receipt's remaining debt and
 * the penalty from PostgreSQL into labels and the amount box. The pay button checks the amount
 * against that debt and, for the card method, the card fields. It then inserts one payments row
 * and closes with DialogResult.OK. Card-number input is regrouped into blocks of four as the user
 * types.
 */
using System;
using System.Windows.Forms;
using Npgsql;
using System.Drawing;

namespace ZhkhApp
{
    public partial class PaymentForm : Form
    {
        private int receiptId;
        private decimal totalAmount;
        /// <summary>
        /// Filled by LoadReceiptInfo and used by BtnPay_Click as the upper bound of a payment. It
        /// stays 0 if the receipt is not found or the load fails, so every positive amount is then
        /// rejected.
        /// </summary>
        private decimal remainingAmount;
        private int userId;

        public PaymentForm(int receiptId, decimal totalAmount, int userId)
        {
            this.receiptId = receiptId;
            this.totalAmount = totalAmount;
            this.userId = userId;

            // Must run before the lines below, which use controls it creates.
            InitializeComponent();

            // Инициализация ComboBox
            cbMethod.Items.Clear();
            cbMethod.Items.AddRange(new string[] { "Банковская карта", "Наличные (в кассе)", "Онлайн-кошелёк" });
            // Setting the index raises SelectedIndexChanged, so the card panel is shown for the
            // default card method.
            cbMethod.SelectedIndex = 0;

            // Runs before LoadPenalty; each call opens its own connection, and a failure in one
            // does not stop the other.
            LoadReceiptInfo();
            LoadPenalty();
        }

        /// <summary>
        /// Reads the receipt joined to its apartment and fills the header, the debt label and the
        /// amount box. It enables the pay button only when the remaining amount is above zero. Any
        /// exception is caught and shown in lblStatus.
        /// </summary>
        private void LoadReceiptInfo()
        {
            try
            {
                string query = @"
                    SELECT r.receipt_id, a.apt_number, r.period_month, r.period_year,
                           r.total_sum, r.penalty, r.remaining_amount
                    FROM receipts r
                    JOIN apartments a ON r.apartment_id = a.apartment_id
                    WHERE r.receipt_id = @receiptId";

                using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@receiptId", receiptId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string aptNumber = reader["apt_number"].ToString();
                                int month = Convert.ToInt32(reader["period_month"]);
                                int year = Convert.ToInt32(reader["period_year"]);
                                remainingAmount = Convert.ToDecimal(reader["remaining_amount"]);

                                lblReceiptInfo.Text = $"Квитанция №{receiptId} | Кв.{aptNumber} | {month}.{year}";
                                lblAmountToPay.Text = $"Сумма к оплате: {remainingAmount:F2} руб.";
                                // Pre-fills the full remaining debt, e.g. 1500.5 becomes
                                // "1500.50".
                                txtAmount.Text = remainingAmount.ToString("F2");

                                if (remainingAmount <= 0)
                                {
                                    btnPay.Enabled = false;
                                    lblStatus.Text = "Квитанция уже оплачена!";
                                }
                                else
                                {
                                    btnPay.Enabled = true;
                                }
                            }
                            else
                            {
                                lblStatus.Text = "Квитанция не найдена!";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Asks the database function calculate_penalty for today's penalty on this receipt and
        /// only displays it. It plays no part in remainingAmount or the payment check.
        /// </summary>
        private void LoadPenalty()
        {
            try
            {
                string query = "SELECT calculate_penalty(@receiptId, CURRENT_DATE)";

                using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@receiptId", receiptId);
                        var result = cmd.ExecuteScalar();
                        // A NULL result is shown as 0.00.
                        decimal penalty = result != DBNull.Value ? Convert.ToDecimal(result) : 0;
                        lblPenaltyInfo.Text = $"Пени за просрочку: {penalty:F2} руб.";
                    }
                }
            }
            catch (Exception)
            {
                // The exception details are dropped and only a generic text is shown.
                lblPenaltyInfo.Text = "Пени: ошибка расчета";
            }
        }

        private void CbMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The card panel is visible only for index 0, the bank card entry added in the
            // constructor.
            pnlCardDetails.Visible = (cbMethod.SelectedIndex == 0);
        }

        /// <summary>
        /// Strips the spaces, counts the digits left of the caret, and rebuilds the text as groups
        /// of four. It then puts the caret back after the same digit. Input of four or fewer digits
        /// is left as typed.
        /// </summary>
        private void TxtCardNumber_TextChanged(object sender, EventArgs e)
        {
            string text = txtCardNumber.Text.Replace(" ", "");
            int digitsBeforeCaret = txtCardNumber.Text.Substring(0, txtCardNumber.SelectionStart).Replace(" ", "").Length;
            if (text.Length > 4)
            {
                if (text.Length > 8)
                {
                    if (text.Length > 12)
                        txtCardNumber.Text = text.Substring(0, 4) + " " + text.Substring(4, 4) + " " +
                                             text.Substring(8, 4) + " " + text.Substring(12);
                    else
                        txtCardNumber.Text = text.Substring(0, 4) + " " + text.Substring(4, 4) + " " +
                                             text.Substring(8);
                }
                else
                    txtCardNumber.Text = text.Substring(0, 4) + " " + text.Substring(4);

                // One space is added for each full group before the caret, at most 3. For example,
                // typing the fifth digit gives "1234 5", and 5 + min(4/4, 3) = 6 puts the caret
                // after the 5. With 16 digits, 16 + 3 = 19 is the end.
                txtCardNumber.SelectionStart = digitsBeforeCaret + Math.Min((digitsBeforeCaret - 1) / 4, 3);
            }
        }

        private void BtnPay_Click(object sender, EventArgs e)
        {
            // Parsing uses the current culture, so the decimal separator depends on system
            // settings.
            if (!decimal.TryParse(txtAmount.Text, out decimal amount) || amount <= 0)
            {
                lblStatus.Text = "Введите корректную сумму оплаты!";
                return;
            }

            // Compared with the value loaded when the form opened, not re-read from the database.
            if (amount > remainingAmount)
            {
                lblStatus.Text = "Сумма оплаты не может превышать остаток задолженности!";
                return;
            }

            if (cbMethod.SelectedIndex == 0) // Банковская карта
            {
                string cardNumber = txtCardNumber.Text.Replace(" ", "");
                // Only lengths are checked here; the MaxLength values of 19, 5 and 3 set the upper
                // bounds.
                if (cardNumber.Length < 16)
                {
                    lblStatus.Text = "Введите корректный номер карты (16 цифр)!";
                    return;
                }
                if (txtCardExpiry.Text.Length < 5)
                {
                    lblStatus.Text = "Введите срок действия карты (ММ/ГГ)!";
                    return;
                }
                if (txtCardCvv.Text.Length < 3)
                {
                    lblStatus.Text = "Введите CVV код (3 цифры)!";
                    return;
                }
            }

            try
            {
                using (var conn = new NpgsqlConnection(MainForm.ConnectionString))
                {
                    conn.Open();

                    // The record is written as 'paid' on today's date, with the method stored as
                    // the combo box's display text.
                    string query = @"
                        INSERT INTO payments (receipt_id, payment_date, amount, payment_method, status)
                        VALUES (@receiptId, CURRENT_DATE, @amount, @method, 'paid')";

                    using (var cmd = new NpgsqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@receiptId", receiptId);
                        cmd.Parameters.AddWithValue("@amount", amount);
                        cmd.Parameters.AddWithValue("@method", cbMethod.SelectedItem.ToString());
                        cmd.ExecuteNonQuery();
                    }
                }

                // Tells the caller that a payment was recorded; on any exception the form stays
                // open with the message.
                DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Ошибка оплаты: " + ex.Message;
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }

    partial class PaymentForm
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes designer components along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places every control and wires the three event handlers. The card fields
        /// live inside pnlCardDetails so that one Visible switch hides them all.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblReceiptInfo = new System.Windows.Forms.Label();
            this.lblAmountToPay = new System.Windows.Forms.Label();
            this.lblPenaltyInfo = new System.Windows.Forms.Label();
            this.lblMethod = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();

            this.txtAmount = new System.Windows.Forms.TextBox();
            this.cbMethod = new System.Windows.Forms.ComboBox();
            this.btnPay = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();

            this.pnlCardDetails = new System.Windows.Forms.Panel();
            this.lblCardNumber = new System.Windows.Forms.Label();
            this.txtCardNumber = new System.Windows.Forms.TextBox();
            this.lblCardExpiry = new System.Windows.Forms.Label();
            this.txtCardExpiry = new System.Windows.Forms.TextBox();
            this.lblCardCvv = new System.Windows.Forms.Label();
            this.txtCardCvv = new System.Windows.Forms.TextBox();

            this.lblAmountLabel = new System.Windows.Forms.Label();
            this.pnlCardDetails.SuspendLayout();
            this.SuspendLayout();

            // 
            // lblTitle
            // 
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = System.Drawing.Color.DarkBlue;

            this.lblTitle.Location = new System.Drawing.Point(20, 20);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(440, 30);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.Text = "Оплата жилищно-коммунальных услуг";
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblReceiptInfo
            // 
            this.lblReceiptInfo.Location = new System.Drawing.Point(20, 60);
            this.lblReceiptInfo.Name = "lblReceiptInfo";
            this.lblReceiptInfo.Size = new System.Drawing.Size(440, 25);
            this.lblReceiptInfo.TabIndex = 2;
            this.lblReceiptInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblAmountToPay
            // 
            this.lblAmountToPay.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.lblAmountToPay.Location = new System.Drawing.Point(50, 100);
            this.lblAmountToPay.Name = "lblAmountToPay";
            this.lblAmountToPay.Size = new System.Drawing.Size(400, 25);
            this.lblAmountToPay.TabIndex = 3;
            // 
            // lblPenaltyInfo
            // 
            this.lblPenaltyInfo.ForeColor = System.Drawing.Color.DarkRed;

            this.lblPenaltyInfo.Location = new System.Drawing.Point(50, 130);
            this.lblPenaltyInfo.Name = "lblPenaltyInfo";
            this.lblPenaltyInfo.Size = new System.Drawing.Size(400, 25);
            this.lblPenaltyInfo.TabIndex = 4;
            // 
            // lblMethod
            // 
            this.lblMethod.Location = new System.Drawing.Point(50, 210);
            this.lblMethod.Name = "lblMethod";
            this.lblMethod.Size = new System.Drawing.Size(120, 25);
            this.lblMethod.TabIndex = 6;
            this.lblMethod.Text = "Способ оплаты:";
            // 
            // lblStatus
            // 
            this.lblStatus.ForeColor = System.Drawing.Color.Red;

            this.lblStatus.Location = new System.Drawing.Point(50, 390);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(400, 30);
            this.lblStatus.TabIndex = 9;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // txtAmount
            // 
            this.txtAmount.Location = new System.Drawing.Point(180, 168);
            this.txtAmount.Name = "txtAmount";
            this.txtAmount.Size = new System.Drawing.Size(150, 20);
            this.txtAmount.TabIndex = 5;
            // 
            // cbMethod
            // 
            this.cbMethod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;

            this.cbMethod.Location = new System.Drawing.Point(180, 208);
            this.cbMethod.Name = "cbMethod";
            this.cbMethod.Size = new System.Drawing.Size(200, 21);
            this.cbMethod.TabIndex = 7;
            this.cbMethod.SelectedIndexChanged += new System.EventHandler(this.CbMethod_SelectedIndexChanged);
            // 
            // btnPay
            // 
            this.btnPay.BackColor = System.Drawing.Color.LightGreen;

            this.btnPay.Location = new System.Drawing.Point(100, 423);
            this.btnPay.Name = "btnPay";
            this.btnPay.Size = new System.Drawing.Size(120, 35);
            this.btnPay.TabIndex = 10;
            this.btnPay.Text = "Оплатить";
            this.btnPay.UseVisualStyleBackColor = false;
            this.btnPay.Click += new System.EventHandler(this.BtnPay_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.LightCoral;

            this.btnCancel.Location = new System.Drawing.Point(251, 423);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(120, 35);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = false;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // pnlCardDetails
            // 
            this.pnlCardDetails.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlCardDetails.Controls.Add(this.lblCardNumber);
            this.pnlCardDetails.Controls.Add(this.txtCardNumber);
            this.pnlCardDetails.Controls.Add(this.lblCardExpiry);
            this.pnlCardDetails.Controls.Add(this.txtCardExpiry);
            this.pnlCardDetails.Controls.Add(this.lblCardCvv);
            this.pnlCardDetails.Controls.Add(this.txtCardCvv);
            this.pnlCardDetails.Location = new System.Drawing.Point(30, 250);
            this.pnlCardDetails.Name = "pnlCardDetails";
            this.pnlCardDetails.Size = new System.Drawing.Size(420, 120);
            this.pnlCardDetails.TabIndex = 8;
            // 
            // lblCardNumber
            // 
            this.lblCardNumber.Location = new System.Drawing.Point(20, 15);
            this.lblCardNumber.Name = "lblCardNumber";
            this.lblCardNumber.Size = new System.Drawing.Size(100, 25);
            this.lblCardNumber.TabIndex = 0;
            this.lblCardNumber.Text = "Номер карты:";
            // 
            // txtCardNumber
            // 
            this.txtCardNumber.Location = new System.Drawing.Point(130, 13);
            this.txtCardNumber.MaxLength = 19;
            this.txtCardNumber.Name = "txtCardNumber";
            this.txtCardNumber.Size = new System.Drawing.Size(200, 20);
            this.txtCardNumber.TabIndex = 1;
            this.txtCardNumber.TextChanged += new System.EventHandler(this.TxtCardNumber_TextChanged);
            // 
            // lblCardExpiry
            // 
            this.lblCardExpiry.Location = new System.Drawing.Point(20, 50);
            this.lblCardExpiry.Name = "lblCardExpiry";
            this.lblCardExpiry.Size = new System.Drawing.Size(100, 25);
            this.lblCardExpiry.TabIndex = 2;
            this.lblCardExpiry.Text = "Срок (MM/ГГ):";
            // 
            // txtCardExpiry
            // 
            this.txtCardExpiry.Location = new System.Drawing.Point(130, 48);
            this.txtCardExpiry.MaxLength = 5;
            this.txtCardExpiry.Name = "txtCardExpiry";
            this.txtCardExpiry.Size = new System.Drawing.Size(80, 20);
            this.txtCardExpiry.TabIndex = 3;
            // 
            // lblCardCvv
            // 
            this.lblCardCvv.Location = new System.Drawing.Point(230, 50);
            this.lblCardCvv.Name = "lblCardCvv";
            this.lblCardCvv.Size = new System.Drawing.Size(50, 25);
            this.lblCardCvv.TabIndex = 4;
            this.lblCardCvv.Text = "CVV:";
            // 
            // txtCardCvv
            // 
            this.txtCardCvv.Location = new System.Drawing.Point(280, 48);
            this.txtCardCvv.MaxLength = 3;
            this.txtCardCvv.Name = "txtCardCvv";
            this.txtCardCvv.PasswordChar = '*';
            this.txtCardCvv.Size = new System.Drawing.Size(60, 20);
            this.txtCardCvv.TabIndex = 5;
            // 
            // lblAmountLabel
            // 
            this.lblAmountLabel.Location = new System.Drawing.Point(50, 170);
            this.lblAmountLabel.Name = "lblAmountLabel";
            this.lblAmountLabel.Size = new System.Drawing.Size(120, 25);
            this.lblAmountLabel.TabIndex = 0;
            this.lblAmountLabel.Text = "Сумма оплаты:";

            // 
            // PaymentForm
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(464, 481);
            this.Controls.Add(this.lblAmountLabel);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblReceiptInfo);
            this.Controls.Add(this.lblAmountToPay);
            this.Controls.Add(this.lblPenaltyInfo);
            this.Controls.Add(this.txtAmount);
            this.Controls.Add(this.lblMethod);
            this.Controls.Add(this.cbMethod);
            this.Controls.Add(this.pnlCardDetails);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnPay);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "PaymentForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Оплата квитанции";
            this.pnlCardDetails.ResumeLayout(false);
            this.pnlCardDetails.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblReceiptInfo;
        private System.Windows.Forms.Label lblAmountToPay;
        private System.Windows.Forms.Label lblPenaltyInfo;
        private System.Windows.Forms.Label lblMethod;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblCardNumber;
        private System.Windows.Forms.Label lblCardExpiry;
        private System.Windows.Forms.Label lblCardCvv;
        private System.Windows.Forms.TextBox txtAmount;
        private System.Windows.Forms.TextBox txtCardNumber;
        private System.Windows.Forms.TextBox txtCardExpiry;
        private System.Windows.Forms.TextBox txtCardCvv;
        private System.Windows.Forms.ComboBox cbMethod;
        private System.Windows.Forms.Button btnPay;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Panel pnlCardDetails;
        private System.Windows.Forms.Label lblAmountLabel;
    }
}

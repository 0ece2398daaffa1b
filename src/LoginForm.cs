/*
 * Asks for a user name and password and checks them with the database function authenticate_user.
 * On success it records the user's id, role, full name, user name and connection string in
 * MainForm's static fields, then closes with DialogResult.OK. The connection string comes from the
 * application settings and is handed to MainForm only here, so the later forms that read it depend
 * on a successful login. An eye button laid over the password box switches the masking on and off.
 */
using System;
using System.Windows.Forms;
using Npgsql;
using System.Data;

namespace ZhkhApp
{
    public class LoginForm : Form
    {
        private Button btnTogglePassword;
        private TextBox txtUsername;
        private TextBox txtPassword;
        private Button btnLogin;
        private Button btnExit;
        private Label lblStatus;
        private Label lblTitle;

        /// <summary>
        /// Read from Properties.Settings when the form is created, and copied into
        /// MainForm.ConnectionString only after a successful login.
        /// </summary>
        private string connectionString = Properties.Settings.Default.ConnectionString;
        private bool isPasswordVisible = false;
        private System.ComponentModel.IContainer components = null;

        public LoginForm()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the toggle's position is taken from
            // txtPassword's bounds.
            SetupPasswordToggle();
        }

        private void SetupPasswordToggle()
        {
            btnTogglePassword = new Button();
            btnTogglePassword.Text = "👁\uFE0F";
            btnTogglePassword.Size = new System.Drawing.Size(25, 23);
            btnTogglePassword.FlatStyle = FlatStyle.Flat;
            btnTogglePassword.BackColor = System.Drawing.Color.Transparent;
            btnTogglePassword.Cursor = Cursors.Hand;
            btnTogglePassword.Click += new EventHandler(BtnTogglePassword_Click);

            // Позиционируем кнопку справа от поля пароля
            btnTogglePassword.Location = new System.Drawing.Point(txtPassword.Right - 25, txtPassword.Top + 1);

            this.Controls.Add(btnTogglePassword);
            // The button overlaps the text box at about x = 160 + 160 − 25 = 295, y = 121, so it
            // is brought to the front to be drawn and clicked above it.
            btnTogglePassword.BringToFront();
        }

        private void BtnTogglePassword_Click(object sender, EventArgs e)
        {
            // Flips the flag and the masking together and switches the button glyph to match the
            // new state.
            isPasswordVisible = !isPasswordVisible;
            if (isPasswordVisible)
            {
                txtPassword.UseSystemPasswordChar = false;
                btnTogglePassword.Text = "🙈";
            }
            else
            {
                txtPassword.UseSystemPasswordChar = true;
                btnTogglePassword.Text = "👁\uFE0F";
            }
        }

        private void BtnLogin_Click(object sender, EventArgs e)
        {
            // The user name is trimmed, but the password is passed exactly as typed. An empty
            // value stops here with a status message and no database call.
            string username = txtUsername.Text.Trim();
            string password = txtPassword.Text;

            if (string.IsNullOrEmpty(username))
            {
                lblStatus.Text = "Введите имя пользователя!";
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                lblStatus.Text = "Введите пароль!";
                return;
            }

            if (AuthenticateUser(username, password))
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                lblStatus.Text = "Неверное имя пользователя или пароль!";
            }
        }

        /// <summary>
        /// Returns true only when the function returns a row; its first three columns are read as
        /// the integer id, the role text and the full name. No row, or any connection or read error
        /// (shown in a message box), yields false.
        /// </summary>
        private bool AuthenticateUser(string username, string password)
        {
            // Используем хранимую функцию для аутентификации
            string sql = "SELECT * FROM authenticate_user(@username, @password)";

            using (var conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@username", username);
                        cmd.Parameters.AddWithValue("@password", password);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                MainForm.CurrentUserId = reader.GetInt32(0);
                                MainForm.CurrentRole = reader.GetString(1);
                                MainForm.CurrentUserFullName = reader.GetString(2);
                                MainForm.CurrentUsername = username;
                                MainForm.ConnectionString = connectionString;
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка подключения: " + ex.Message);
                }
            }
            return false;
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            // Ends the whole application, not just this dialog.
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.txtUsername = new TextBox();
            this.txtPassword = new TextBox();
            this.btnLogin = new Button();
            this.btnExit = new Button();
            this.lblStatus = new Label();
            this.lblTitle = new Label();
            this.SuspendLayout();

            this.txtUsername.Location = new System.Drawing.Point(160, 80);
            this.txtUsername.Size = new System.Drawing.Size(160, 23);

            this.txtPassword.Location = new System.Drawing.Point(160, 120);
            this.txtPassword.Size = new System.Drawing.Size(160, 23);
            this.txtPassword.UseSystemPasswordChar = true;

            this.btnLogin.Text = "Войти";
            this.btnLogin.Location = new System.Drawing.Point(80, 200);
            this.btnLogin.Size = new System.Drawing.Size(90, 35);
            this.btnLogin.BackColor = System.Drawing.Color.LightGreen;
            this.btnLogin.Click += new EventHandler(this.BtnLogin_Click);

            this.btnExit.Text = "Выход";
            this.btnExit.Location = new System.Drawing.Point(200, 200);
            this.btnExit.Size = new System.Drawing.Size(90, 35);
            this.btnExit.BackColor = System.Drawing.Color.LightCoral;
            this.btnExit.Click += new EventHandler(this.BtnExit_Click);

            this.lblStatus.Text = "";
            this.lblStatus.Location = new System.Drawing.Point(50, 160);
            this.lblStatus.Size = new System.Drawing.Size(270, 25);
            this.lblStatus.ForeColor = System.Drawing.Color.Red;

            this.lblTitle.Text = "Система управления ЖКХ";
            this.lblTitle.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Location = new System.Drawing.Point(60, 20);
            this.lblTitle.Size = new System.Drawing.Size(260, 30);
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblTitle.ForeColor = System.Drawing.Color.DarkBlue;

            this.Text = "Авторизация - ЖКХ";
            this.Size = new System.Drawing.Size(380, 280);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.BackColor = System.Drawing.Color.WhiteSmoke;

            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnLogin);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(new Label() { Text = "Пользователь:", Location = new System.Drawing.Point(50, 80), Size = new System.Drawing.Size(100, 25) });
            this.Controls.Add(new Label() { Text = "Пароль:", Location = new System.Drawing.Point(50, 120), Size = new System.Drawing.Size(100, 25) });
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

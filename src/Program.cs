/*
 * Entry point: shows the login dialog, then runs the main window that matches
 * MainForm.CurrentRole, or exits if login is not confirmed.
 */
using System;
using System.Windows.Forms;
using Npgsql;

namespace ZhkhApp
{
    internal static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment for its COM-based features.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (LoginForm loginForm = new LoginForm())
            {
                if (loginForm.ShowDialog() == DialogResult.OK)
                {
                    // Any role other than "admin" or "operator", including null, opens
                    // ResidentForm.
                    switch (MainForm.CurrentRole)
                    {
                        case "admin":
                            Application.Run(new AdminForm());
                            break;
                        case "operator":
                            Application.Run(new OperatorForm());
                            break;
                        default:
                            Application.Run(new ResidentForm());
                            break;
                    }
                }
                else
                {
                    Application.Exit();
                }
            }
        }
    }
}

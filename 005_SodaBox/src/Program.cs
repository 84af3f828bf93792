/*
 * Shows the login dialog modally and, only when it closes with OK, opens the main window with the
 * store, credentials, URL, key paths and authenticator the dialog collected. Any other result ends
 * the process without showing the main window.
 */
using System;
using System.Windows.Forms;

namespace SodaBox
{
    static class Program
    {
        static MainForm mainForm;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            DialogResult loginResult;

            LoginForm loginForm = new LoginForm();
            loginResult = loginForm.ShowDialog();

            if (loginResult == DialogResult.OK)
            {
                mainForm = new MainForm(loginForm.cloudStore, loginForm._username, loginForm._password,
                    loginForm._url, loginForm._pfxPath, loginForm._certPath, loginForm._pfxPassword, loginForm.authenticator);
                Application.Run(mainForm);
            }
        }
    }
}

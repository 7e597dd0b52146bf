using System.Drawing;
using System.Windows.Forms;

namespace LogBuddy
{
    // Anmeldedialog: Benutzername und Passwort für die Skripte
    public class LoginForm : Form
    {
        private TextBox textBoxUserName;
        private TextBox textBoxPassword;

        public string UserName => textBoxUserName.Text;
        public string Password => textBoxPassword.Text;

        public LoginForm()
        {
            Text = "Anmeldung";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(300, 130);

            Controls.Add(new Label { Text = "Benutzername:", Location = new Point(12, 15), AutoSize = true });
            textBoxUserName = new TextBox { Location = new Point(110, 12), Width = 175 };
            Controls.Add(textBoxUserName);
            Controls.Add(new Label { Text = "Passwort:", Location = new Point(12, 50), AutoSize = true });
            textBoxPassword = new TextBox { Location = new Point(110, 47), Width = 175, UseSystemPasswordChar = true };
            Controls.Add(textBoxPassword);

            var buttonOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(110, 90) };
            var buttonCancel = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(210, 90) };
            Controls.Add(buttonOk);
            Controls.Add(buttonCancel);
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }
    }
}

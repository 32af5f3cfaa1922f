/*
 * The registration dialog: user name, password, password again and an optional mail address,
 * sent through Services.Register. A validation error or the server's refusal is shown as its
 * message, and the dialog stays open for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZentaLix {
public sealed class RegisterForm : Form {
    internal readonly TextBox user = new TextBox(), password = new TextBox { UseSystemPasswordChar = true }, confirm = new TextBox { UseSystemPasswordChar = true }, mail = new TextBox();
    internal readonly Label message = new Label { Left = 12, Top = 124, Width = 356, Height = 32 };
    internal readonly Button send = new Button { Left = 248, Top = 160, Width = 120, Text = "Kayıt Ol" };
    public RegisterForm(Services services) {
        Text = "Kayıt Ol"; ClientSize = new Size(380, 195); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        string[] captions = { "Kullanıcı adı", "Şifre", "Şifre (tekrar)", "E-posta (isteğe bağlı)" }; TextBox[] boxes = { user, password, confirm, mail };
        for (int i = 0; i < boxes.Length; i++) {
            Controls.Add(new Label { Left = 12, Top = 15 + 28 * i, Width = 140, Text = captions[i] });
            boxes[i].SetBounds(158, 12 + 28 * i, 210, 22); Controls.Add(boxes[i]);
        }
        Controls.Add(message); Controls.Add(send); AcceptButton = send;
        send.Click += async delegate {
            send.Enabled = false;
            try { await services.Register(user.Text, password.Text, confirm.Text, mail.Text); message.Text = "Hesap oluşturuldu: " + user.Text; }
            catch (Exception error) { message.Text = error.Message; }
            send.Enabled = true;
        };
    }
}
}

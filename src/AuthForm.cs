/*
 * Collects a username and password and posts them to one of two backend paths, sign-in or sign-up,
 * through the Api instance the caller passes in. Both buttons lead to Submit, which keeps the
 * buttons disabled for the length of the request. It stores the parsed reply and returns OK only
 * when the request succeeds; an exception is turned into text by MainForm.Friendly. Colours and
 * button style come from MainForm's statics.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allarel
{
    /// <summary>
    /// Sign-in and sign-up dialog. On success Result is the backend's reply, {token, user:{id,
    /// username}}, and the dialog closes with OK; a failure is shown and the dialog stays open.
    /// </summary>
    sealed class AuthForm : Form
    {
        readonly Api api;
        readonly TextBox username, password;
        readonly Button login, register;
        readonly Label message;
        public Dictionary<string, object> Result { get; private set; }
        public AuthForm(Api api)
        {
            this.api = api;
            Text = "注册 / 登录"; ClientSize = new Size(360, 300); Font = new Font("Microsoft YaHei UI", 10); BackColor = MainForm.Background;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            Controls.Add(new Label { Text = "用户名", Location = new Point(28, 24), Size = new Size(304, 24), ForeColor = MainForm.Muted });
            username = new TextBox { Location = new Point(28, 50), Size = new Size(304, 28) }; Controls.Add(username);
            Controls.Add(new Label { Text = "密码", Location = new Point(28, 90), Size = new Size(304, 24), ForeColor = MainForm.Muted });
            password = new TextBox { Location = new Point(28, 116), Size = new Size(304, 28), UseSystemPasswordChar = true }; Controls.Add(password);
            // Both buttons share Submit and differ only in the backend path; the async handlers
            // let the window keep painting while the request runs.
            login = MainForm.MakeButton("登录", new Rectangle(28, 164, 147, 40), true); Controls.Add(login); login.Click += async (s, e) => await Submit("client/login");
            register = MainForm.MakeButton("注册", new Rectangle(185, 164, 147, 40), false); Controls.Add(register); register.Click += async (s, e) => await Submit("client/register");
            message = new Label { Location = new Point(28, 220), Size = new Size(304, 60), ForeColor = MainForm.Ink }; Controls.Add(message);
            // Enter in either text box signs in rather than signing up.
            AcceptButton = login;
        }
        async Task Submit(string path)
        {
            // Disabling both buttons stops a second click from starting an overlapping request,
            // and the text of an earlier failure is cleared.
            login.Enabled = register.Enabled = false; message.Text = "";
            try
            {
                // The username is trimmed but the password is sent exactly as typed, so leading or
                // trailing spaces in a password count. No token is passed, since none exists
                // before sign-in.
                Result = await api.Request(path, null, new Dictionary<string, object> { { "username", username.Text.Trim() }, { "password", password.Text } });
                // This line is reached only when Request returned without throwing, so Result is
                // always set whenever the dialog ends with OK. Setting DialogResult on a modal
                // form closes it.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { message.Text = MainForm.Friendly(ex); }
            finally { login.Enabled = register.Enabled = true; }
        }
    }
}

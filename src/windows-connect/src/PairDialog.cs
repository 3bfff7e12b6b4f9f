using System.Drawing;
using System.Windows.Forms;

namespace BrireRex {
/// <summary>
/// Modal form that collects a server address, pairing code and computer label; callers read the
/// three properties once the dialog returns OK.
/// </summary>
internal class PairDialog : Form {
TextBox server = new TextBox();
TextBox code = new TextBox();
TextBox name = new TextBox();
public PairDialog() {
Text = "Pair with your workspace";
Size = new Size(550, 400);
StartPosition = FormStartPosition.CenterParent;
Font = new Font("Segoe UI", 10);
FormBorderStyle = FormBorderStyle.FixedDialog;
MaximizeBox = false;
// One column with eight rows holds the four labels, three text boxes and the button, each added in
// order.
var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 8 };
Controls.Add(layout);
layout.Controls.Add(new Label { Text = "HTTPS server address (from your panel)", AutoSize = true });
server.Dock = DockStyle.Top; layout.Controls.Add(server);
layout.Controls.Add(new Label { Text = "One-time pairing code", AutoSize = true });
code.Dock = DockStyle.Top; layout.Controls.Add(code);
layout.Controls.Add(new Label { Text = "Computer label (shown in your panel)", AutoSize = true });
// The default label lets the check below pass unless the user clears it.
name.Text = "My Windows computer"; name.MaxLength = 100; name.Dock = DockStyle.Top; layout.Controls.Add(name);
// MaximumSize height 0 lets this label wrap at 480 pixels and grow vertically.
layout.Controls.Add(new Label { Text = "Open Connect Windows in your panel to generate a code. Pairing does not send printer data or enable remote control.", AutoSize = true, MaximumSize = new Size(480, 0) });
var pair = new Button { Text = "Pair computer", AutoSize = true };
// Setting DialogResult closes the modal dialog. On failure it returns early, leaving the dialog
// open. The code must be exactly 32 characters including any spaces, so a 31-character paste is
// rejected.
pair.Click += (s,e) => { if (string.IsNullOrWhiteSpace(Server) || Code.Length != 32 || string.IsNullOrWhiteSpace(DeviceName)) { MessageBox.Show("Enter the HTTPS server address, 32-character code and a computer label."); return; } DialogResult = DialogResult.OK; };
layout.Controls.Add(pair); AcceptButton = pair;
}
/// <summary>
/// Values are returned untrimmed.
/// </summary>
public string Server { get { return server.Text; } }
public string Code { get { return code.Text; } }
public string DeviceName { get { return name.Text; } }
}
}

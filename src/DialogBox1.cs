using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The status window of a run: a small form with one label.
/// </summary>
public class DialogBox1 : Form
{
    public Label Label1 = new Label();

    public DialogBox1(string title, int width, int height)
    {
        Text = title;
        ClientSize = new Size(width, height);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        Label1.Dock = DockStyle.Fill;
        Label1.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(Label1);
    }
}

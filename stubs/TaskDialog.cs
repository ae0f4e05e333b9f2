// Stand-in for the .NET 5+ Windows Forms TaskDialog API, which neither .NET Framework 4.8 nor
// Mono has. Only the members Hostbar calls: a plain modal form that shows the page's caption,
// icon, heading, text and buttons, and returns the button that was clicked.

using System.Drawing;

namespace System.Windows.Forms;

internal sealed class TaskDialogIcon
{
    public static readonly TaskDialogIcon Information = new(SystemIcons.Information);

    private TaskDialogIcon(Icon icon)
    {
        Icon = icon;
    }

    internal Icon Icon { get; }
}

internal sealed class TaskDialogButton
{
    public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text;
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public static TaskDialogButton OK => new("OK");

    internal string Text { get; }

    internal bool Enabled { get; }

    internal bool AllowCloseDialog { get; }
}

internal sealed class TaskDialogPage
{
    public string? Caption { get; set; }

    public string? Heading { get; set; }

    public string? Text { get; set; }

    public TaskDialogIcon? Icon { get; set; }

    public List<TaskDialogButton> Buttons { get; } = new();

    public TaskDialogButton? DefaultButton { get; set; }
}

internal static class TaskDialog
{
    /// <summary>Shows the page modally; returns the clicked button, or null when the dialog was closed.</summary>
    public static TaskDialogButton? ShowDialog(TaskDialogPage page)
    {
        TaskDialogButton? clicked = null;
        using var form = new Form
        {
            Text = page.Caption,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
        };

        var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
        if (page.Icon is not null)
        {
            content.Controls.Add(new PictureBox { Image = page.Icon.Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
        }

        content.Controls.Add(new Label
        {
            Text = page.Heading,
            AutoSize = true,
            Font = new Font(form.Font.FontFamily, form.Font.Size * 1.3f, FontStyle.Bold),
        });
        content.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(420, 0) });

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true };
        // A page with no buttons gets no button in this stub, unlike the real TaskDialog, which
        // then shows an OK button.
        foreach (var button in page.Buttons)
        {
            var control = new Button { Text = button.Text, Enabled = button.Enabled, AutoSize = true };
            control.Click += (_, _) =>
            {
                clicked = button;
                if (button.AllowCloseDialog)
                {
                    form.Close();
                }
            };
            buttons.Controls.Add(control);
            if (button == (page.DefaultButton ?? page.Buttons[0]))
            {
                form.AcceptButton = control;
            }
        }

        content.Controls.Add(buttons);
        form.Controls.Add(content);
        form.ShowDialog();
        return clicked;
    }
}

using System.Windows;

namespace ZalsaNia.App;

public partial class MessageDialogWindow : Window
{
    public MessageDialogWindow() => InitializeComponent();

    /// <summary>Dialog title (bold heading).</summary>
    public string Heading { set => HeadingText.Text = value; }

    /// <summary>Main message body.</summary>
    public string Body { set => BodyText.Text = value; }

    /// <summary>Text of the confirm button (e.g. "Monitor", "Delete").</summary>
    public string OkText { set => OkButton.Content = value; }

    /// <summary>Show the Cancel button — true for questions, false for informational messages.</summary>
    public bool ShowCancel { set => CancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>Optional secondary note shown below the body.</summary>
    public string? Note { set { if (!string.IsNullOrEmpty(value)) { NoteText.Text = value; NoteHost.Visibility = Visibility.Visible; } } }

    /// <summary>Icon path geometry for the heading badge.</summary>
    public System.Windows.Media.Geometry IconGeometry { set => IconPath.Data = value; }

    /// <summary>Danger styling — red icon badge + red confirm button.</summary>
    public bool Danger
    {
        set
        {
            // Setters run in initializer order, so a later IconGeometry assignment would replace
            // the danger icon; a false value only swaps the button style and keeps the default
            // badge.
            OkButton.Style = (Style)FindResource(value ? "Btn.Danger" : "Btn.Primary");
            if (!value) return;
            IconHost.Background = (System.Windows.Media.Brush)FindResource("Brush.RedBg");
            IconPath.Stroke = (System.Windows.Media.Brush)FindResource("Brush.Red");
            IconPath.Data = Icons.Zap;
        }
    }

    /// <summary>
    /// Setting DialogResult closes the modal window; Cancel needs no handler because IsCancel
    /// closes it with a false result.
    /// </summary>
    private void Ok(object sender, RoutedEventArgs e) => DialogResult = true;
}

public static class MessageDialog
{
    /// <summary>
    /// Returns true only when the confirm button was pressed; a null or empty note leaves the note
    /// area collapsed.
    /// </summary>
    public static bool Confirm(string title, string body, string okText = "OK", bool danger = false, string? note = null)
    {
        var dlg = new MessageDialogWindow
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            Heading = title,
            Body = body,
            OkText = okText,
            ShowCancel = true,
            Danger = danger,
            Note = note,
        };
        // ShowDialog returns null when the window is closed from the title bar, which counts as
        // not confirmed.
        return dlg.ShowDialog() == true;
    }

    /// <summary>
    /// Cancel is hidden, so the only outcomes are OK or closing the window, and the result is
    /// ignored.
    /// </summary>
    public static void Inform(string title, string body)
    {
        var dlg = new MessageDialogWindow
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            Heading = title,
            Body = body,
            OkText = "OK",
            ShowCancel = false,
            Danger = false,
        };
        dlg.ShowDialog();
    }
}

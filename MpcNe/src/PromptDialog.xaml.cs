/*
 * A small modal dialog that asks for one line of text: a title, a message above the box and a
 * default value, selected so that typing replaces it. OK closes with DialogResult true and
 * InputValue holding the text as typed; Cancel or closing the window gives false.
 */
using System.Windows;

namespace MpcNe;

public partial class PromptDialog : Window
{
    public PromptDialog(string title, string message, string defaultValue)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        InputBox.Text = defaultValue;
        InputValue = defaultValue;
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>The text entered; meaningful after ShowDialog returned true.</summary>
    public string InputValue { get; private set; }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        InputValue = InputBox.Text;
        DialogResult = true;
    }
}

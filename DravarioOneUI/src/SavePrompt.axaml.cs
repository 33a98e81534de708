/*
 * Window asking whether to save changes to a titled item, then closing with the SaveChoice that
 * matches the clicked control as its result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Dravario.One.UI;

public partial class SavePrompt : Window
{
    public SavePrompt()
    {
        this.InitializeComponent();
    }

    public SavePrompt(string title) : this()
    {
        this.Question.Text = $"Save the changes to {title}?";
    }

    private void Answer(object? sender, RoutedEventArgs e)
    {
        // Any sender other than the Save or DontSave controls falls through to Cancel.
        this.Close(sender == this.Save
            ? SaveChoice.Save
            : sender == this.DontSave
                ? SaveChoice.DontSave
                : SaveChoice.Cancel);
    }
}

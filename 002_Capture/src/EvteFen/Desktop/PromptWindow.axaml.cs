using Avalonia.Controls;
using Avalonia.Interactivity;

namespace EvteFen.Desktop;

/// <summary>A small dialog: a message with Yes and No, or with OK alone.</summary>
public partial class PromptWindow : Window
{
    public PromptWindow() : this(string.Empty, string.Empty, "OK", null)
    {
    }

    public PromptWindow(string title, string message, string yes, string? no)
    {
        InitializeComponent();
        this.ApplyStoredTheme();
        Title = title;
        MessageTextBlock.Text = message;
        YesButton.Content = yes;
        NoButton.Content = no;
        NoButton.IsVisible = no is not null;
    }

    /// <summary>
    /// Shows the dialog over <paramref name="owner"/>, or on its own while the owner is hidden (a silent
    /// start), and returns true for Yes or OK.
    /// </summary>
    public static async Task<bool> AskAsync(Window owner, string title, string message, string yes = "OK", string? no = null)
    {
        var prompt = new PromptWindow(title, message, yes, no);
        if (owner.IsVisible)
        {
            return await prompt.ShowDialog<bool>(owner);
        }

        var closed = new TaskCompletionSource();
        prompt.Closed += (_, _) => closed.SetResult();
        prompt.Show();
        await closed.Task;
        return prompt.Answer;
    }

    private bool Answer { get; set; }

    private void Yes_Click(object? sender, RoutedEventArgs e)
    {
        Answer = true;
        Close(true);
    }

    private void No_Click(object? sender, RoutedEventArgs e) => Close(false);
}

/*
 * Builds modal WPF dialogs in code for confirmations, notices and text prompts. Each dialog is a
 * fixed-width three-row grid: a dark title band edged in a tone colour, a content area, and a
 * footer of buttons. A clicked button stores its label in the dialog window's Tag and sets
 * DialogResult, which closes the dialog. Callers then compare that label with the one they passed
 * in. Closing the window any other way leaves Tag null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GardeLia.SystemCare.Services;

public sealed class ThemedDialogService
{
    public bool Confirm(
        Window owner,
        string title,
        string message,
        string detail,
        bool warning = false,
        string continueLabel = "Continue",
        string cancelLabel = "Cancel")
    {
        // Continue is listed first, so it gets the primary style. Closing without a button makes
        // Show return an empty string, giving false; if both labels are equal, either button
        // returns true.
        var result = Show(owner, title, message, detail, warning ? DialogTone.Warning : DialogTone.Info, [continueLabel, cancelLabel]);
        return result == continueLabel;
    }

    public void Notice(Window owner, string title, string message, string detail = "", DialogTone tone = DialogTone.Info)
    {
        // The returned label is ignored; the call only blocks until the dialog closes.
        Show(owner, title, message, detail, tone, ["OK"]);
    }

    public string? Prompt(
        Window owner,
        string title,
        string message,
        string defaultValue,
        string continueLabel = "Continue",
        string cancelLabel = "Cancel")
    {
        // Prompt builds its own layout rather than calling Show because it must read the TextBox
        // after the dialog closes.
        var dialog = CreateBaseWindow(owner, title, DialogTone.Info);
        var root = CreateRoot(title, DialogTone.Info);

        var content = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        content.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            FontSize = 14,
            LineHeight = 21
        });
        var input = new TextBox
        {
            Text = defaultValue,
            Margin = new Thickness(0, 16, 0, 0),
            Padding = new Thickness(12, 9, 12, 9),
            BorderBrush = new SolidColorBrush(Color.FromRgb(206, 216, 226)),
            Background = Brushes.White,
            FontSize = 15
        };
        content.Children.Add(input);

        Grid.SetRow(content, 1);
        root.Children.Add(content);
        AddFooter(owner, dialog, root, [continueLabel, cancelLabel]);

        dialog.Content = root;
        // Focusing and selecting the default text on load lets the user type over it at once.
        dialog.Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };

        dialog.ShowDialog();
        // Only the continue button yields text, trimmed; cancel or closing the window returns
        // null. For example, a default of " abc " confirmed unchanged returns "abc".
        return dialog.Tag?.ToString() == continueLabel ? input.Text.Trim() : null;
    }

    private static string Show(
        Window owner,
        string title,
        string message,
        string detail,
        DialogTone tone,
        IReadOnlyList<string> buttons)
    {
        var dialog = CreateBaseWindow(owner, title, tone);
        var root = CreateRoot(title, tone);
        var content = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        content.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            FontSize = 14,
            LineHeight = 21
        });

        // The detail box appears only for non-whitespace detail; it is read-only and scrolls once
        // its text passes 150 units of height.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            content.Children.Add(new TextBox
            {
                Text = detail,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 96,
                MaxHeight = 150,
                Margin = new Thickness(0, 16, 0, 0),
                Padding = new Thickness(12),
                BorderBrush = new SolidColorBrush(Color.FromRgb(206, 216, 226)),
                Background = new SolidColorBrush(Color.FromRgb(247, 250, 252))
            });
        }

        Grid.SetRow(content, 1);
        root.Children.Add(content);
        AddFooter(owner, dialog, root, buttons);

        dialog.Content = root;
        dialog.ShowDialog();
        // An empty string means the window closed without a button press.
        return dialog.Tag?.ToString() ?? "";
    }

    private static Window CreateBaseWindow(Window owner, string title, DialogTone tone)
    {
        // SizeToContent lets the window take its size from the 560-wide root grid.
        return new Window
        {
            Title = title,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Background = Brushes.White,
            ShowInTaskbar = false
        };
    }

    private static Grid CreateRoot(string title, DialogTone tone)
    {
        // The tone colours only the title band's left border; any tone not listed here falls back
        // to blue.
        var toneColor = tone switch
        {
            DialogTone.Warning => Color.FromRgb(180, 83, 9),
            DialogTone.Danger => Color.FromRgb(190, 18, 60),
            DialogTone.Success => Color.FromRgb(15, 118, 110),
            _ => Color.FromRgb(37, 99, 235)
        };

        // Row 0 is the 74-unit title band, row 1 the caller's content sized to fit, row 2 the
        // 66-unit footer; callers must place content in row 1.
        var root = new Grid { Width = 560 };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(66) });

        var titleBand = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(37, 48, 63)),
            BorderBrush = new SolidColorBrush(toneColor),
            BorderThickness = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(22, 12, 22, 10)
        };
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 17,
            FontWeight = FontWeights.Bold
        });
        heading.Children.Add(new TextBlock
        {
            Text = "gardeLia SystemCare",
            Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            Margin = new Thickness(0, 4, 0, 0)
        });
        titleBand.Child = heading;

        // The band gets no Grid.SetRow, so it sits in row 0 by default.
        root.Children.Add(titleBand);
        return root;
    }

    private static void AddFooter(Window owner, Window dialog, Grid root, IReadOnlyList<string> buttons)
    {
        var footer = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(247, 250, 252)),
            Padding = new Thickness(16)
        };
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // The first label gets PrimaryButtonStyle and the rest SecondaryButtonStyle; FindResource
        // searches the owner's resources upward to the application and throws if a key is missing.
        for (var index = 0; index < buttons.Count; index++)
        {
            // The label is declared inside the loop, so each click handler captures its own value.
            var label = buttons[index];
            var button = new Button
            {
                Content = label,
                MinWidth = 112,
                Height = 34,
                Margin = new Thickness(10, 0, 0, 0),
                Tag = label,
                Style = owner.FindResource(index == 0 ? "PrimaryButtonStyle" : "SecondaryButtonStyle") as Style
            };
            button.Click += (_, _) =>
            {
                // Tag must hold the label by the time ShowDialog returns; setting DialogResult to
                // true is what closes the modal window.
                dialog.Tag = label;
                dialog.DialogResult = true;
            };
            panel.Children.Add(button);
        }

        footer.Child = panel;
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
    }
}

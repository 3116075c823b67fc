/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace ObriTix.Views;

public partial class LibraryPage : UserControl
{
    public LibraryPage()
    {
        // Builds the child controls declared in that markup.
        InitializeComponent();
    }
}

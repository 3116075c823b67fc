using Avalonia.Controls;

namespace ObriTix.Views;

/// <summary>The settings page: language, features, published folders, receiving, firewall, permissions, start-up and theme.</summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        // Loads the AXAML markup; named controls exist only after this call.
        InitializeComponent();
    }
}

using Avalonia.Controls;

namespace ObriTix.Views;

/// <summary>Pestaña de configuración: idioma, funciones, carpetas publicadas, recepción, cortafuegos, permisos, arranque y tema.</summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }
}

using Avalonia.Controls;
namespace ObriTix.Views;
public partial class DevicesPage : UserControl { public DevicesPage() => InitializeComponent(); }

using CommunityToolkit.Mvvm.ComponentModel;
using ObriTix.Services;

namespace ObriTix.ViewModels;

// SKELETON: to be written.
public sealed partial class DevicesPageVm : ObservableObject
{
    public DevicesPageVm(HubServices svc, IHubUi ui, Action<Action> post) { }

    public void Reload() { }
}

public sealed partial class DeviceVm : ObservableObject
{
}

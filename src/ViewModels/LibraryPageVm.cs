using CommunityToolkit.Mvvm.ComponentModel;
using ObriTix.Services;

namespace ObriTix.ViewModels;

// SKELETON: to be written.
public sealed partial class LibraryPageVm : ObservableObject
{
    public LibraryPageVm(HubServices svc, Action<Action> post, IReadOnlyList<LibraryApp>? apps) { }

    public Task LoadAsync(HttpClient http, Uri site) => Task.CompletedTask;
}

public sealed partial class LibraryAppVm : ObservableObject
{
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorreRa.Core.Filer;

namespace ObriTix.ViewModels;

/// <summary>
/// One published folder row — VM wrapper around the Core
/// <see cref="PublishedFolder"/> record. Just the user-facing fields
/// (Name + Path) plus a Remove command that flips the
/// <see cref="SettingsPageVm"/> collection.
/// </summary>
public sealed partial class PublishedFolderVm : ObservableObject
{
    private readonly SettingsPageVm _owner;

    public PublishedFolderVm(SettingsPageVm owner, PublishedFolder folder)
    {
        _owner = owner;
        Folder = folder;
    }

    public PublishedFolder Folder { get; }

    /// <summary>
    /// Folder is never reassigned, so these pass-throughs raise no change notifications.
    /// </summary>
    public string Name => Folder.Name;
    public string Path => Folder.Path;

    /// <summary>
    /// The toolkit generates RemoveCommand from this method; the owner does the removal since it
    /// holds the collection.
    /// </summary>
    [RelayCommand]
    private void Remove() => _owner.StopPublishing(this);
}

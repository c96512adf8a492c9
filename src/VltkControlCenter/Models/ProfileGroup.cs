using System.Collections.ObjectModel;

namespace VltkControlCenter.Models;

/// <summary>
/// A named group of profiles, as stored in profile_groups.json.
/// </summary>
public sealed class ProfileGroup
{
    public string Name { get; set; } = "";
    public ObservableCollection<GameProfile> Profiles { get; set; } = new();
}

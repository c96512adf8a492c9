/*
 * Loads and saves profile groups as JSON under the data root, running the legacy migration before
 * every load. LoadGroups tries profile_groups.json first, then turns launcher_config.json's flat
 * profile list into one "Legacy" group and saves it, and otherwise returns a default group with
 * one profile. SaveGroups backs up an existing groups file, then replaces it through a temporary
 * file.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using VltkControlCenter.Models;

namespace VltkControlCenter.Services
{
    public sealed class ProfileStore
    {
        /// <summary>
        /// Read once per instance from DataRoot.
        /// </summary>
        public string RootDirectory { get; } = AppDataPaths.DataRoot;
        public string ProfilesDirectory => Path.Combine(RootDirectory, "profiles");
        private string LegacyConfigPath => Path.Combine(RootDirectory, "launcher_config.json");
        private string GroupsConfigPath => Path.Combine(RootDirectory, "profile_groups.json");

        public ObservableCollection<ProfileGroup> LoadGroups()
        {
            AppDataPaths.EnsureMigrated();
            Directory.CreateDirectory(ProfilesDirectory);

            // Any exception in this block, including bad JSON or a failure inside SaveGroups, is
            // swallowed and the default group below is returned.
            try
            {
                if (File.Exists(GroupsConfigPath))
                {
                    var json = File.ReadAllText(GroupsConfigPath);
                    var groups = JsonSerializer.Deserialize<List<ProfileGroup>>(json) ?? new List<ProfileGroup>();
                    // A groups file holding an empty list falls through to the legacy file instead
                    // of being returned.
                    if (groups.Count > 0) return new ObservableCollection<ProfileGroup>(groups);
                }

                if (File.Exists(LegacyConfigPath))
                {
                    var json = File.ReadAllText(LegacyConfigPath);
                    var legacyProfiles = JsonSerializer.Deserialize<List<GameProfile>>(json) ?? new List<GameProfile>();
                    var migrated = new ObservableCollection<ProfileGroup>
                    {
                        new ProfileGroup
                        {
                            Name = "Legacy",
                            Profiles = new ObservableCollection<GameProfile>(legacyProfiles)
                        }
                    };
                    // Saving here makes the next load read profile_groups.json, so the legacy
                    // conversion is not repeated.
                    SaveGroups(migrated);
                    return migrated;
                }
            }
            catch { /* Hata olursa varsayılan grupla devam et */ }

            // The default group is returned but not saved, so it is rebuilt, with a new profile
            // Id, on each load that reaches here.
            return new ObservableCollection<ProfileGroup>
            {
                new ProfileGroup { Name = "Varsayılan Grup", Profiles = new ObservableCollection<GameProfile> { new GameProfile { Name = "Ana Karakter" } } }
            };
        }

        public void SaveGroups(IEnumerable<ProfileGroup> groups)
        {
            Directory.CreateDirectory(RootDirectory);
            // A backup is made only when a groups file already exists, so the first save makes
            // none.
            if (File.Exists(GroupsConfigPath))
                AppDataPaths.CreateConfigBackup("profile-groups");
            var tempPath = GroupsConfigPath + ".tmp";
            var json = JsonSerializer.Serialize(groups, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tempPath, json);
            // Writing to ".tmp" and then renaming over the target means an interrupted write
            // leaves the previous file whole instead of truncated.
            File.Move(tempPath, GroupsConfigPath, overwrite: true);
        }

        public string GetUserDataFolder(GameProfile profile)
        {
            // The folder name is the profile Id; this method only builds the path and does not
            // create the folder.
            return Path.Combine(ProfilesDirectory, profile.Id);
        }
    }
}

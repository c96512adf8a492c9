using VltkControlCenter.Services;

namespace VltkControlCenter.Tests;

public class UserDataTests
{
    /// <summary>
    /// Builds a path under DataRoot from any number of segments.
    /// </summary>
    private static string Data(params string[] parts) => Path.Combine([AppDataPaths.DataRoot, .. parts]);

    [Fact]
    public void EnsureMigrated_copies_legacy_files_and_profiles_and_keeps_existing_data()
    {
        TestHome.Reset();
        var legacy = AppDataPaths.LegacyRoot;
        Directory.CreateDirectory(Path.Combine(legacy, "profiles", "abc"));
        File.WriteAllText(Path.Combine(legacy, "profile_groups.json"), "legacy groups");
        File.WriteAllText(Path.Combine(legacy, "app_settings.json"), "legacy settings");
        File.WriteAllText(Path.Combine(legacy, "profiles", "abc", "state.txt"), "state");
        Directory.CreateDirectory(AppDataPaths.DataRoot);
        // This current file already exists, so migration must keep it and not copy the legacy one
        // over it.
        File.WriteAllText(Data("app_settings.json"), "current settings");

        AppDataPaths.EnsureMigrated();

        Assert.Equal("legacy groups", File.ReadAllText(Data("profile_groups.json")));
        Assert.Equal("current settings", File.ReadAllText(Data("app_settings.json")));
        Assert.Equal("state", File.ReadAllText(Data("profiles", "abc", "state.txt")));
        // Migration also writes vltk-home.json.
        Assert.True(File.Exists(Data("vltk-home.json")));
    }

    [Fact]
    public void CreateConfigBackup_copies_config_into_a_folder_named_after_the_reason_or_returns_null()
    {
        TestHome.Reset();
        // With no launcher_config.json there is nothing to back up, so null comes back.
        Assert.Null(AppDataPaths.CreateConfigBackup("pre update/1"));

        File.WriteAllText(Data("launcher_config.json"), "[]");
        var backup = AppDataPaths.CreateConfigBackup("pre update/1");

        Assert.NotNull(backup);
        Assert.Equal(AppDataPaths.BackupsRoot, Path.GetDirectoryName(backup));
        // The reason "pre update/1" becomes the suffix "-pre-update-1": the space and slash turn
        // into hyphens.
        Assert.EndsWith("-pre-update-1", backup);
        Assert.Equal("[]", File.ReadAllText(Path.Combine(backup, "launcher_config.json")));
    }

    [Fact]
    public void LoadGroups_defaults_then_migrates_the_legacy_config_and_SaveGroups_round_trips_with_a_backup()
    {
        TestHome.Reset();
        var store = new ProfileStore();
        // With no files, LoadGroups returns one default group and does not write
        // profile_groups.json.
        var defaults = Assert.Single(store.LoadGroups());
        Assert.Equal("Ana Karakter", Assert.Single(defaults.Profiles).Name);
        Assert.False(File.Exists(Data("profile_groups.json")));

        // A legacy launcher_config.json array becomes a single "Legacy" group, which is then saved
        // to profile_groups.json.
        File.WriteAllText(Data("launcher_config.json"), """[{ "Name": "Satu", "Status": "ONLINE" }]""");
        var groups = store.LoadGroups();
        var legacy = Assert.Single(groups);
        Assert.Equal("Legacy", legacy.Name);
        Assert.Equal("ONLINE", Assert.Single(legacy.Profiles).Status);
        Assert.True(File.Exists(Data("profile_groups.json")));

        legacy.Name = "Utama";
        // SaveGroups copies the previous profile_groups.json into a "*-profile-groups" backup
        // folder, so the backup still holds "Legacy".
        store.SaveGroups(groups);

        Assert.Equal("Utama", Assert.Single(store.LoadGroups()).Name);
        var backup = Assert.Single(Directory.GetDirectories(AppDataPaths.BackupsRoot, "*-profile-groups"));
        Assert.Contains("Legacy", File.ReadAllText(Path.Combine(backup, "profile_groups.json")));
    }
}

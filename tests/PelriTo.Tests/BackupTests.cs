using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Services;

namespace PelriTo.Tests;

public sealed class BackupTests
{
    [Fact]
    public async Task ExportWritesAContainerThatValidatesAndHoldsTheData()
    {
        using TempRoot root = new();
        // Saving access settings writes the config file, which becomes one of the four exported
        // entries.
        PelriToAccessSettings.Save(root.Paths.ConfigPath, root.Path, wholeIndexEnabled: true);
        WriteFile(Path.Combine(root.Paths.MemoryPath, "notes.json"), "{\"note\":\"remember\"}");
        WriteFile(Path.Combine(root.Paths.WeeklyDigestPath, "2026-W49.json"), "{\"week\":49}");
        string destination = Path.Combine(root.Path, "out", "first.mcbackup");

        BackupExportResult result = await CreateService(root).ExportAsync(destination);

        BackupPayloadManifestV1 manifest = await BackupContainer.ValidateAsync(destination, default);
        // Four entries: the config, the database and the two files written above.
        Assert.Equal(4, result.PayloadFileCount);
        // Sorting makes the check independent of the order the manifest lists its entries in.
        Assert.Equal(
            new[] { "config/PelriTo_config.json", "databases/PelriTo.db", "memory/notes.json", "weeklyDigest/2026-W49.json" },
            manifest.Entries.Select(entry => entry.Path).OrderBy(path => path, StringComparer.Ordinal));
        using ZipArchive archive = ZipFile.OpenRead(destination);
        Assert.Equal("{\"note\":\"remember\"}", ReadEntry(archive, "memory/notes.json"));
        // Every SQLite database file starts with the "SQLite format 3" header, so this shows a
        // real database was copied.
        Assert.StartsWith("SQLite format 3", ReadEntry(archive, "databases/PelriTo.db"));
        string config = ReadEntry(archive, "config/PelriTo_config.json");
        // The exported config must carry neither the whole-index token nor this machine's root
        // path, yet it must still hold the setting itself.
        Assert.DoesNotContain(PelriToAccessSettings.Load(root.Paths.ConfigPath).WholeIndexToken, config);
        Assert.DoesNotContain(root.Path, config);
        Assert.Contains("WholeIndexEnabled", config);
    }

    [Fact]
    public async Task ExportRefusesForbiddenWrongAndOccupiedDestinations()
    {
        using TempRoot root = new();
        BackupExportService service = CreateService(root);
        string occupied = Path.Combine(root.Path, "taken.mcbackup");
        File.WriteAllText(occupied, "x");

        // Destinations inside the active storage root or the backup work root are refused, while
        // an ordinary folder is allowed.
        Assert.True(service.IsForbiddenDestination(Path.Combine(root.Paths.ActiveStorageRootPath, "backups")));
        Assert.True(service.IsForbiddenDestination(root.Paths.BackupWorkRootPath));
        Assert.False(service.IsForbiddenDestination(root.Path));
        // Each refusal has its own exception: a forbidden place, a wrong extension, and an
        // existing file, which is left as it was.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.ExportAsync(Path.Combine(root.Paths.ActiveStorageRootPath, "inside.mcbackup")));
        await Assert.ThrowsAsync<ArgumentException>(() => service.ExportAsync(Path.Combine(root.Path, "backup.zip")));
        await Assert.ThrowsAsync<IOException>(() => service.ExportAsync(occupied));
        Assert.Equal("x", File.ReadAllText(occupied));
    }

    [Fact]
    public async Task ValidationRefusesATamperedEntryAndAnUnlistedOne()
    {
        using TempRoot root = new();
        WriteFile(Path.Combine(root.Paths.MemoryPath, "notes.json"), "{\"note\":\"remember\"}");
        string original = Path.Combine(root.Path, "original.mcbackup");
        await CreateService(root).ExportAsync(original);

        string tampered = Path.Combine(root.Path, "tampered.mcbackup");
        File.Copy(original, tampered);
        // The entry is deleted before being recreated because ZipArchive accepts duplicate names.
        // Only the content changes, so only the hash can catch it.
        using (ZipArchive archive = ZipFile.Open(tampered, ZipArchiveMode.Update))
        {
            archive.GetEntry("memory/notes.json")!.Delete();
            using StreamWriter writer = new(archive.CreateEntry("memory/notes.json").Open());
            writer.Write("{\"note\":\"REMEMBER\"}");
        }

        // This adds an entry that the manifest does not list.
        string unlisted = Path.Combine(root.Path, "unlisted.mcbackup");
        File.Copy(original, unlisted);
        using (ZipArchive archive = ZipFile.Open(unlisted, ZipArchiveMode.Update))
        {
            using StreamWriter writer = new(archive.CreateEntry("memory/extra.json").Open());
            writer.Write("{}");
        }

        Assert.Equal("hash_mismatch", (await Assert.ThrowsAsync<BackupContainerException>(
            () => BackupContainer.ValidateAsync(tampered, default))).Code);
        Assert.Equal("unlisted_entry", (await Assert.ThrowsAsync<BackupContainerException>(
            () => BackupContainer.ValidateAsync(unlisted, default))).Code);
    }

    [Fact]
    public void ManifestWithoutTheDatabaseIsInvalid()
    {
        // This manifest lists only the config entry, and a manifest without the database entry
        // must be rejected.
        byte[] manifest = BackupContainer.CreateManifestBytes("2026-12-11T00:00:00Z",
            [new BackupPayloadItem("config/PelriTo_config.json", null, [], 0, new string('0', 64))]);

        Assert.Equal("invalid_manifest", Assert.Throws<BackupContainerException>(() => BackupPayloadManifestV1.Parse(manifest)).Code);
    }

    [Fact]
    public void DailyBackupIsDueOncePerDayPerMachineAndKeepsSeven()
    {
        // The list holds PC's backup for the 10th, a different machine "PC_2", LAPTOP on the 11th,
        // and a manual "Backup" that is not an auto backup.
        string[] names =
        [
            "PelriTo_AutoBackup_PC_2026-12-10_090000.mcbackup",
            "PelriTo_AutoBackup_PC_2_2026-12-11_090000.mcbackup",
            "PelriTo_AutoBackup_LAPTOP_2026-12-11_090000.mcbackup",
            "PelriTo_Backup_PC_2026-12-11_090000.mcbackup"
        ];
        // PC is due on the 11th because neither the "PC_2" file nor the manual backup counts as
        // PC's auto backup for that day.
        Assert.True(DailyAutoBackup.IsDue(names, "PC", new DateTime(2026, 12, 11, 8, 0, 0)));
        Assert.False(DailyAutoBackup.IsDue(names, "PC", new DateTime(2026, 12, 10, 23, 0, 0)));
        Assert.False(DailyAutoBackup.IsDue(names, "LAPTOP", new DateTime(2026, 12, 11, 23, 0, 0)));

        // This gives nine PC auto backups, on the 1st to the 9th; Skip(1) drops the one for the
        // 10th. Keeping seven deletes the two oldest, newest first, and other machines' files are
        // never candidates.
        List<string> many = Enumerable.Range(1, 9)
            .Select(day => $"PelriTo_AutoBackup_PC_2026-12-{day:00}_120000.mcbackup")
            .Concat(names.Skip(1))
            .ToList();
        Assert.Equal(
            new[] { "PelriTo_AutoBackup_PC_2026-12-02_120000.mcbackup", "PelriTo_AutoBackup_PC_2026-12-01_120000.mcbackup" },
            DailyAutoBackup.FilesToDelete(many, "PC", 7));
    }

    [Fact]
    public async Task DailyBackupWritesOnceADay()
    {
        using TempRoot root = new();
        string folder = Directory.CreateDirectory(Path.Combine(root.Path, "backups")).FullName;
        BackupExportService service = CreateService(root);
        // 9:30 and 10:30 fall on the same day, so the second call must skip.
        DateTime now = new(2026, 12, 11, 9, 30, 0);

        Assert.Equal(DailyAutoBackupOutcome.Written, await service.TryWriteDailyAutoBackupAsync(folder, now));
        Assert.Equal(DailyAutoBackupOutcome.Skipped, await service.TryWriteDailyAutoBackupAsync(folder, now.AddHours(1)));
        Assert.Single(Directory.GetFiles(folder, "*.mcbackup"));
    }

    /// <summary>
    /// Restore tests pass their own gate so that export and restore share it.
    /// </summary>
    internal static BackupExportService CreateService(TempRoot root, MaintenanceOperationGate? gate = null)
        => new(root.Paths, root.Repository, root.Logger.CreateLogger<BackupExportService>(), gate ?? new MaintenanceOperationGate());

    internal static void WriteFile(string path, string text)
    {
        // Parent folders may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private static string ReadEntry(ZipArchive archive, string name)
    {
        using StreamReader reader = new(archive.GetEntry(name)!.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

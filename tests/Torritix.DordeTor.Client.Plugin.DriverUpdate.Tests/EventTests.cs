/*
 * Tests how the plugin reacts to raised events on a shared started host. The weekly model-update
 * job must swap the csv files in the generic catalog folder for those packed in a cab at a mirror.
 * A catalog-change event must register a half-hour silent scan job. Each model test points the
 * download manager's static MirrorFolder at a freshly built mirror before raising the job. The
 * scheduler test first drops any earlier registration of the job, because registrations stay on
 * the shared host between tests.
 */
using System.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.Client.Framework.Common;
using Xunit;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Tests;

public class EventTests(StartedHost host) : HostTest(host)
{
    /// <summary>
    /// Tests create this folder before seeding it; Directory.CreateDirectory does nothing if it
    /// already exists.
    /// </summary>
    private string GenericCatalog => Path.Combine(Host.Folder, "GenericCatalog");

    /// <summary>A download mirror holding a model cab with the given csv, made with gcab; an empty one for none.</summary>
    private string Mirror(string csvName)
    {
        // A new GUID folder per call keeps mirrors from different tests apart. The cab sits two
        // levels down, under serviceability/catalog, and the mirror root two levels up is what
        // gets returned.
        string catalogFolder = Directory.CreateDirectory(Path.Combine(Host.Folder, "mirror-" + Guid.NewGuid(), "serviceability", "catalog")).FullName;
        if (csvName != null)
        {
            File.WriteAllText(Path.Combine(catalogFolder, csvName), "model,driver_id,weight\n");
            // Running gcab inside the catalog folder stores the bare csv name in the cab.
            // WaitForExit makes sure the cab is finished before the csv is deleted on the next
            // line.
            Process.Start(new ProcessStartInfo("gcab", ["-c", "DordeTorDriverModel.cab", csvName]) { WorkingDirectory = catalogFolder }).WaitForExit();
            // With the loose csv gone, only the cab is left, so the job can get the csv only by
            // extracting it.
            File.Delete(Path.Combine(catalogFolder, csvName));
        }
        return Path.GetFullPath(Path.Combine(catalogFolder, "../.."));
    }

    [Fact]
    public void Weekly_job_replaces_the_model_csv_files_with_those_of_the_downloaded_cab()
    {
        Directory.CreateDirectory(GenericCatalog);
        File.WriteAllText(Path.Combine(GenericCatalog, "OldModel.csv"), "old");
        Torritix.DordeTor.Client.DownloadManager.DownloadManager.MirrorFolder = Mirror("NewModel.csv");

        Host.Agent.RaiseEvent("DriverModelUpdateWeeklyJob");

        // OldModel.csv must be gone rather than kept beside the new file, so NewModel.csv is the
        // only file left.
        Assert.Equal(new[] { "NewModel.csv" }, Directory.GetFiles(GenericCatalog).Select(Path.GetFileName));
        // No Extract subfolder may remain in the catalog folder after the job.
        Assert.False(Directory.Exists(Path.Combine(GenericCatalog, "Extract")));
    }

    [Fact]
    public void Weekly_job_without_a_cab_at_the_mirror_keeps_the_old_csv_files()
    {
        Directory.CreateDirectory(GenericCatalog);
        File.WriteAllText(Path.Combine(GenericCatalog, "OldModel.csv"), "old");
        Torritix.DordeTor.Client.DownloadManager.DownloadManager.MirrorFolder = Mirror(null);

        Host.Agent.RaiseEvent("DriverModelUpdateWeeklyJob");

        // With no cab to extract, the old csv must survive; this test does not require it to be
        // the only file.
        Assert.Contains("OldModel.csv", Directory.GetFiles(GenericCatalog).Select(Path.GetFileName));
    }

    [Fact]
    public void Catalog_change_registers_the_half_hour_silent_scan_unless_a_driver_operation_runs()
    {
        const string Job = "HalfHourSilentDriverScanOnCatalogChangeJob";
        // Earlier registrations are cleared so the DoesNotContain check below sees only what this
        // test causes.
        Host.Scheduler.Registrations.RemoveAll(registration => registration.EventName == Job);
        // A saved DriverInstall app state counts as a running driver operation, and while it
        // exists the catalog change must not register the job.
        var install = new StateInfo { OperationType = EOperationType.DriverInstall, CurrentOwner = EScanSource.AppCategory };
        Host.DataStore.SaveCurrentAppStateAsync(install).Wait();

        Host.Bdb.RaiseCatalogChanged();
        Assert.DoesNotContain(Host.Scheduler.Registrations, registration => registration.EventName == Job);

        // Removing the state with the same operation type and owner lets the next catalog change
        // register exactly one job.
        Host.DataStore.RemoveCurrentAppStateAsync(EOperationType.DriverInstall, EScanSource.AppCategory).Wait();
        Host.Bdb.RaiseCatalogChanged();
        SchedulerConfiguration configuration = Assert.Single(Host.Scheduler.Registrations, registration => registration.EventName == Job).Configuration;
        // The job must fire every 30 minutes on a time interval, with full power as its only
        // secondary condition.
        Assert.Equal((PrimaryTriggerCondition.TimeInterval, 30, SecondaryTriggerCondition.InFullPower), (configuration.PrimaryTriggerCondition, configuration.TimeIntervalInMinutes, configuration.SecondaryTriggerConditions.Single()));
    }
}

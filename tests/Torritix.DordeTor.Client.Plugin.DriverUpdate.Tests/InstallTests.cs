/*
 * Tests the driver manager's download and install paths end to end against the shared started
 * host. Each test scans first to get driver records, then installs or downloads a chosen subset.
 * Driver picks one driver's progress entry out of a response by id. LatestInstallFeed reads the
 * install feed file whose name sorts last. Some tests change shared host state, such as the data
 * store plugin or the BIOS stub, and restore it in finally blocks so later tests on the same host
 * see the usual setup.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Xunit;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Tests;

public class InstallTests(StartedHost host) : HostTest(host)
{
    /// <summary>
    /// Single throws if the id is missing or appears twice, so every lookup also checks that the
    /// driver is listed exactly once.
    /// </summary>
    private static FileProgress Driver(DriverUpdateProgressResponse response, string driverId) => response.DriverInstallInfo.AllDriversProgress.Single(d => d.DriverId == driverId);

    private string[] LatestInstallFeed() => File.ReadAllLines(Directory.GetFiles(Path.Combine(Host.Folder, "DriverLogs"), "DriverInstallFeed_*.txt").Max());

    [Fact]
    public void Requested_install_follows_each_driver_then_saves_the_result_with_its_restore_point()
    {
        List<DriverScanDetails> drivers = Host.Scan().DriverDetails;

        var statuses = new List<EDriverInstallationStatus>();
        // Host.Run collects every message response, and the callback records AUD7X2's status from
        // each progress response as it arrives.
        List<MessageResponse> responses = Host.Run(dm => dm.DownloadInstallAsync(StartedHost.NewRequest(), null, drivers),
            response => statuses.Add(Driver((DriverUpdateProgressResponse)response.ResponseData, "AUD7X2").Status));

        // Distinct collapses repeated statuses. AUD7X2 must therefore pass through exactly these
        // five stages, in this order, and reach no other status.
        Assert.Equal(new[] { EDriverInstallationStatus.DownloadStarted, EDriverInstallationStatus.Downloading, EDriverInstallationStatus.Downloaded, EDriverInstallationStatus.Installing, EDriverInstallationStatus.Installed }, statuses.Distinct());
        var final = (DriverUpdateProgressResponse)responses.Last().ResponseData;
        Assert.Equal((EDriverInstallationStatus.Installed, "Success"), (Driver(final, "BIOS01A").Status, Driver(final, "BIOS01A").ResultCode));
        Assert.Equal(EDriverInstallationStatus.Installed, final.DriverInstallInfo.CurrentStage);
        // The last five saved install records belong to the five scanned drivers, and they must
        // all share restore point ID 41.
        List<DriverInstallDetails> saved = Host.DataStore.GetDriverInstallDetailsAsync().Result.TakeLast(5).ToList();
        Assert.All(saved, d => Assert.Equal(41, d.RestorePoint.ID));
        // The saved records keep the scan's RecordIDs in scan order.
        Assert.Equal(drivers.Select(d => d.RecordID), saved.Select(d => d.DriverScanDetails.RecordID));
        Assert.Contains("AUD7X2", Host.DriverManager.GetInstalledComponentListAsync(StartedHost.NewRequest()).Result);
        string[] feed = LatestInstallFeed();
        // A header row is followed by one row per driver: six lines for five drivers.
        Assert.StartsWith("service_tag\tplatform", feed[0]);
        Assert.Equal(6, feed.Length);
    }

    [Fact]
    public async Task Silent_install_returns_the_final_result_and_null_without_drivers()
    {
        List<DriverScanDetails> drivers = Host.Scan().DriverDetails.Where(d => d.DriverId == "APP5Z").ToList();
        // Without the data store plugin, the silent overload returns null and the request overload
        // throws NullReferenceException.
        Host.Agent.InternalPlugins.Remove(Host.DataStore);
        try
        {
            Assert.Null(await Host.DriverManager.DownloadInstallAsync(drivers));
            await Assert.ThrowsAsync<NullReferenceException>(() => Host.DriverManager.DownloadInstallAsync(StartedHost.NewRequest(), null, drivers));
        }
        finally
        {
            // The plugin is put back in finally, so a failed assertion cannot leave later tests
            // without a data store.
            Host.Agent.InternalPlugins.Add(Host.DataStore);
        }

        // With the data store back, the silent overload returns a single final response instead of
        // streaming progress.
        DriverUpdateProgressResponse response = await Host.DriverManager.DownloadInstallAsync(drivers);

        Assert.True(response.IsFinalResponse);
        Assert.Equal(EDriverInstallationStatus.Installed, Driver(response, "APP5Z").Status);
        // An empty driver list gives null rather than a response.
        Assert.Null(await Host.DriverManager.DownloadInstallAsync(new List<DriverScanDetails>()));
    }

    [Fact]
    public void Download_only_ends_with_the_drivers_downloaded_and_none_installed()
    {
        List<DriverScanDetails> drivers = Host.Scan().DriverDetails.Where(d => d.DriverId == "NET4K9").ToList();
        List<string> installed = Host.DriverManager.GetInstalledComponentListAsync(StartedHost.NewRequest()).Result;

        // Only the last response is kept, because it carries the download's final state.
        var final = (DriverUpdateProgressResponse)Host.Run(dm => dm.DownloadFilesAsync(StartedHost.NewRequest(), null, drivers)).Last().ResponseData;

        Assert.Equal(EDriverOperationCategory.UpdatesDownload, final.OperationCategory);
        // A download-only run leaves the driver at Downloaded with no result code.
        Assert.Equal((EDriverInstallationStatus.Downloaded, null), (Driver(final, "NET4K9").Status, Driver(final, "NET4K9").ResultCode));
        // The installed component list is read before and after, to show that nothing was
        // installed.
        Assert.Equal(installed, Host.DriverManager.GetInstalledComponentListAsync(StartedHost.NewRequest()).Result);
    }

    [Fact]
    public void Bios_password_reaches_the_bdb_and_a_credential_manager_error_becomes_the_result_code()
    {
        List<DriverScanDetails> bios = Host.Scan().DriverDetails.Where(d => d.DriverId == "BIOS01A").ToList();
        // With the BIOS stub's normal password set, the BIOS install succeeds.
        Assert.Equal(EDriverInstallationStatus.Installed, Driver(Host.Install(bios), "BIOS01A").Status);

        // With a null password and a NotReachable code from the stub, the install fails and the
        // code's name becomes the result code.
        Host.Bios.Password = null;
        Host.Bios.ErrorCode = EOnPremManagerReturnCode.NotReachable;
        try
        {
            FileProgress failed = Driver(Host.Install(bios), "BIOS01A");
            Assert.Equal((EDriverInstallationStatus.Failed, "NotReachable"), (failed.Status, failed.ResultCode));
        }
        finally
        {
            // The stub's usual password and Success code are restored for the tests that follow.
            Host.Bios.Password = "bios-secret";
            Host.Bios.ErrorCode = EOnPremManagerReturnCode.Success;
        }
    }

    [Fact]
    public void Not_applicable_driver_is_recalculated_from_the_inventory_and_the_last_scan()
    {
        List<DriverScanDetails> firmware = Host.Scan().DriverDetails.Where(d => d.DriverId == "FW3Q1").ToList();
        // While FW3Q1 is listed as applicable, installing it fails with FailedInOSEnvironment.
        FileProgress stillOffered = Driver(Host.Install(firmware), "FW3Q1");
        Assert.Equal((EDriverInstallationStatus.Failed, "FailedInOSEnvironment"), (stillOffered.Status, stillOffered.ResultCode));

        // FW3Q1 is moved from Applicable to UpToDate and a new scan is run. The same install then
        // reports Installed with InstalledInPMPlugin.
        Host.EditCatalog(catalog =>
        {
            var applicable = catalog["Applicable"].AsArray();
            var fw = applicable.Single(p => (string)p["ReleaseId"] == "FW3Q1");
            applicable.Remove(fw);
            catalog["UpToDate"].AsArray().Add(fw);
        });
        Host.Scan();
        FileProgress inInventory = Driver(Host.Install(firmware), "FW3Q1");
        Assert.Equal((EDriverInstallationStatus.Installed, "InstalledInPMPlugin"), (inInventory.Status, inInventory.ResultCode));

        // Replacing ApplyResults with an empty object removes any per-driver result from the
        // catalog, and the install then reports Success.
        Host.EditCatalog(catalog => catalog["ApplyResults"] = new System.Text.Json.Nodes.JsonObject());
        FileProgress installed = Driver(Host.Install(firmware), "FW3Q1");
        Assert.Equal((EDriverInstallationStatus.Installed, "Success"), (installed.Status, installed.ResultCode));
    }

    [Fact]
    public void Install_of_only_a_bios_driver_saves_no_restore_point()
    {
        List<DriverScanDetails> bios = Host.Scan().DriverDetails.Where(d => d.DriverId == "BIOS01A").ToList();

        // A BIOS-only install still saves an install record, but that record's RestorePoint is
        // null.
        Host.Install(bios);

        Assert.Null(Host.DataStore.GetDriverInstallDetailsAsync().Result.Last().RestorePoint);
    }

    [Fact]
    public void Install_feed_states_follow_the_result_and_a_failure_under_manual_launch_uploads_the_logs()
    {
        // AUD7X2 is given a GeneralFailure apply result before the scan, so it fails while APP5Z
        // and NET4K9 go ahead.
        Host.EditCatalog(catalog => catalog["ApplyResults"]["AUD7X2"] = "GeneralFailure");
        List<DriverScanDetails> drivers = Host.Scan().DriverDetails.Where(d => d.DriverId is "APP5Z" or "NET4K9" or "AUD7X2").ToList();
        // The upload count is taken beforehand because the upload is awaited separately below.
        int uploads = Host.Uploads.Uploads.Count;

        // The run uses the Manual launch context, under which the failure must be followed by a
        // log upload.
        DriverUpdateProgressResponse final = Host.Install(drivers, ELaunchContext.Manual);

        // The failed driver carries the catalog's result code plus an error message, and the
        // overall error flag is set.
        Assert.Equal((EDriverInstallationStatus.Failed, "GeneralFailure", "ErrorMsg_1"), (Driver(final, "AUD7X2").Status, Driver(final, "AUD7X2").ResultCode, Driver(final, "AUD7X2").ErrorMessage));
        Assert.True(final.DriverInstallInfo.OverallErrorStatus);
        string[] feed = LatestInstallFeed();
        // Each feed row carries a state column: Auto_install_Success_0 for APP5Z,
        // Auto_install_Suppressed_0 for NET4K9, and plain Auto for the failed AUD7X2.
        Assert.Contains(feed, row => row.Contains("\tAuto_install_Success_0\t") && row.Contains("\tAPP5Z\t"));
        Assert.Contains(feed, row => row.Contains("\tAuto_install_Suppressed_0\t") && row.Contains("\tNET4K9\t"));
        Assert.Contains(feed, row => row.Contains("\tAuto\t") && row.Contains("\tAUD7X2\t"));
        // The test waits up to five seconds for the upload, since it may land after Install
        // returns.
        Assert.True(SpinWait.SpinUntil(() => Host.Uploads.Uploads.Count > uploads, 5000));
        // The upload must hold agent, client application and plugin logs, in that order.
        Assert.Equal(new[] { EDebugLogType.Agent, EDebugLogType.ClientApplication, EDebugLogType.PluginLogs }, Host.Uploads.Uploads.Last().Select(log => log.LogType));
    }
}

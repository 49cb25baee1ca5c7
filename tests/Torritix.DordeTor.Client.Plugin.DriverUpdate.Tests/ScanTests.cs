/*
 * Tests the driver manager's scan on the shared started host. They cover progress and final
 * responses, what a scan saves to the data store, the enumeration feed, BSOD data from the SDU
 * csv, cancellation, error paths from the BDB stub and from pre-checks, proxy building, and driver
 * reclassification. Most tests run a scan through Host.Run or Host.Scan. They then check the final
 * response together with the saved scans, settings and feed files.
 */
using Microsoft.Extensions.DependencyInjection;
using Torritix.DCF.UA.Bradbury.API.Interfaces;
using Torritix.DCF.UA.Bradbury.API.Models;
using Torritix.DCF.UA.Bradbury.API.Updates;
using Torritix.DCF.UA.Bradbury.APIs.Enums;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Processor;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Tests;

public class ScanTests(StartedHost host) : HostTest(host)
{
    [Fact]
    public void Requested_scan_reports_progress_then_the_applicable_drivers_and_saves_them()
    {
        // The second applicable entry gets a name containing braces, to check that the name
        // reaches the feed unchanged.
        Host.EditCatalog(catalog => catalog["Applicable"][1]["Name"] = "Realtek Audio Driver {HDA}");
        List<MessageResponse> responses = Host.Run(dm => dm.ScanAsync(StartedHost.NewRequest(), null));

        // More than one response means progress was reported before the final response.
        Assert.True(responses.Count > 1);
        var final = (DriverUpdateProgressResponse)responses.Last().ResponseData;
        Assert.Null(responses.Last().ErrorDetails);
        // The final response must list these five drivers in this order.
        Assert.Equal(new[] { "BIOS01A", "AUD7X2", "NET4K9", "FW3Q1", "APP5Z" }, final.DriverDetails.Select(d => d.DriverId));
        // Every returned driver has a nonzero RecordID matching the saved last-scan records, so
        // the response mirrors what was stored.
        Assert.Equal(Host.DataStore.GetLastScanDriverDetailsAsync().Result.Select(d => d.RecordID), final.DriverDetails.Select(d => d.RecordID));
        Assert.All(final.DriverDetails, d => Assert.NotEqual(0, d.RecordID));
        Assert.Equal("Urgent", final.DriverDetails.Single(d => d.DriverId == "AUD7X2").ReclassifiedDriverImportance);
        Assert.Equal(EDriverScanStatus.ScanSucceeded, Host.DataStore.Scans.Last().Status);
        // CHIP2B and VID8Y are saved as inventory rather than offered as updates.
        Assert.Equal(new[] { "CHIP2B", "VID8Y" }, Host.DataStore.GetInventoryDataAsync().Result.Select(d => d.DriverId));
        Assert.Equal("Supported", Host.DataStore.AppSettings[EAppSetting.DriverScanSupported]);
        Assert.Equal("False", Host.DataStore.AppSettings[EAppSetting.IsDeviceBKCCompliant]);
        Assert.NotEmpty(Host.Notifications.Processed);
        string feed = Directory.GetFiles(Path.Combine(Host.Folder, "DriverLogs"), "DriverEnumerationFeed_*.txt").Max();
        string[] rows = File.ReadAllLines(feed);
        Assert.StartsWith("service_tag\tplatform", rows[0]);
        // The feed has one header row, five applicable-driver rows and two inventory rows.
        Assert.Equal(1 + 5 + 2, rows.Length);
        // NET4K9's row shows Optional-Suppressed, and AUD7X2's row has NA just before its
        // unchanged name.
        Assert.Contains(rows, row => row.Contains("\tNET4K9\t") && row.Contains("\tOptional-Suppressed\t"));
        Assert.Contains(rows, row => row.Contains("\tAUD7X2\tNA\tRealtek Audio Driver {HDA}\t"));
    }

    [Fact]
    public void Bsod_rate_comes_from_the_row_of_the_devices_os_model_and_driver()
    {
        DriverUpdateProgressResponse final = Host.Scan();

        DriverScanDetails network = final.DriverDetails.Single(d => d.DriverId == "NET4K9");
        DriverScanDetails audio = final.DriverDetails.Single(d => d.DriverId == "AUD7X2");
        DriverScanDetails application = final.DriverDetails.Single(d => d.DriverId == "APP5Z");
        // NET4K9 matches a csv row with rate 0.42 and version 20261101, and is flagged as
        // BSOD-causing while kept at Optional. AUD7X2's 0.01 is not flagged. APP5Z has no row, so
        // its rate is null.
        Assert.Equal(("0.42", "20261101", true), (network.BsodRate, network.BsodVersion, network.IsBSodCausing));
        Assert.Equal("Optional", network.DriverImportanceLevel);
        Assert.Equal(("0.01", false), (audio.BsodRate, audio.IsBSodCausing));
        Assert.Equal((null, false), (application.BsodRate, application.IsBSodCausing));

        // The csv file name carries the same version that NET4K9 reported above.
        string csv = Path.Combine(Host.Folder, "SDU/SDU-20261101.CSV");
        string rows = File.ReadAllText(csv);
        // Breaking the quoting of a single row nulls the rate of every driver, not just AUD7X2, so
        // the whole file is rejected.
        File.WriteAllText(csv, rows.Replace("Latitude 7450,AUD7X2", "\"Latitude 7450\"x,AUD7X2"));
        try
        {
            Assert.All(Host.Scan().DriverDetails, d => Assert.Null(d.BsodRate));
        }
        finally
        {
            // The original csv is written back so later scans find the usual rates.
            File.WriteAllText(csv, rows);
        }
    }

    [Fact]
    public async Task Silent_scan_returns_the_final_response_and_clears_its_app_state()
    {
        // Without the data store, the silent scan returns null and the requested scan throws
        // NullReferenceException.
        Host.Agent.InternalPlugins.Remove(Host.DataStore);
        try
        {
            Assert.Null(await Host.DriverManager.ScanAsync());
            await Assert.ThrowsAsync<NullReferenceException>(() => Host.DriverManager.ScanAsync(StartedHost.NewRequest(), null));
        }
        finally
        {
            Host.Agent.InternalPlugins.Add(Host.DataStore);
        }
        Host.Scan();

        DriverUpdateProgressResponse response = await Host.DriverManager.ScanAsync();

        Assert.True(response.IsFinalResponse);
        Assert.Equal(5, response.DriverDetails.Count);
        // The silent scan records itself as an AppCategory background task and does no
        // reclassification, so every reclassified importance stays null.
        Assert.Equal((EScanSource.AppCategory, ELaunchContext.BackgroundTask), (response.RequestDetails.Single().ScanSource, response.RequestDetails.Single().LaunchContext));
        Assert.All(response.DriverDetails, d => Assert.Null(d.ReclassifiedDriverImportance));
        // No app state remains once the silent scan has finished.
        Assert.Empty(await Host.DataStore.GetCurrentAppStateAsync());
    }

    [Fact]
    public void Cancel_during_a_scan_ends_it_cancelled()
    {
        // A 300 ms delay per stub step keeps the scan running long enough for the cancel to land
        // in the middle of it.
        Host.Bdb.StepDelayMilliseconds = 300;
        var progressCame = new ManualResetEventSlim();
        EventHandler<MessageResponse> onProgress = (_, _) => progressCame.Set();
        Host.DriverManager.DriverProgressChangedEvent += onProgress;

        List<MessageResponse> responses = Host.Run(async dm =>
        {
            await dm.ScanAsync(StartedHost.NewRequest(), null);
            // Cancel is sent only after at least one progress event, so the scan has surely
            // started.
            Assert.True(progressCame.Wait(10000));
            await dm.CancelAsync(StartedHost.NewRequest(), null);
        });
        // The handler is detached so later tests do not keep setting this event.
        Host.DriverManager.DriverProgressChangedEvent -= onProgress;

        Assert.True(((DriverUpdateProgressResponse)responses.Last().ResponseData).IsCancelled);
        Assert.Equal(EDriverScanStatus.Cancelled, Host.DataStore.Scans.Last().Status);
    }

    [Fact]
    public void Scan_that_the_bdb_finds_not_applicable_or_failed_ends_in_an_error_response()
    {
        // NotApplicable gives ScanNotApplicable and marks scanning NotSupported, yet the scan
        // itself is recorded as succeeded.
        Host.EditCatalog(catalog => catalog["ReturnCode"] = "NotApplicable");
        DriverUpdateProgressResponse notApplicable = Host.Scan();
        Assert.Equal(nameof(EDriverUpdateErrorCode.ScanNotApplicable), notApplicable.ErrorInfo.ErrorNumber);
        Assert.Equal("NotSupported", Host.DataStore.AppSettings[EAppSetting.DriverScanSupported]);
        Assert.Equal(EDriverScanStatus.ScanSucceeded, Host.DataStore.Scans.Last().Status);

        Host.EditCatalog(catalog =>
        {
            catalog["ReturnCode"] = "CatalogError";
            // A catalog error with an auxiliary flag gives ScanFailed, passes the flag names
            // through as BDBScanErrorCode, and records the scan as failed.
            catalog["AuxiliaryFlags"] = new System.Text.Json.Nodes.JsonArray("CatalogSignatureInvalid");
        });
        DriverUpdateProgressResponse failed = Host.Scan();
        Assert.Equal(nameof(EDriverUpdateErrorCode.ScanFailed), failed.ErrorInfo.ErrorNumber);
        Assert.Equal(new[] { "CatalogSignatureInvalid" }, failed.BDBScanErrorCode);
        Assert.Equal(EDriverScanStatus.ScanFailed, Host.DataStore.Scans.Last().Status);

        Host.Agent.ExternalPlugins.Clear();
        // Swapping in a BDB whose scan call faults yields ScanServiceFailed in the error details
        // rather than in the response data.
        Host.Agent.ExternalPlugins.Add(new FaultingBdb(Host.CatalogPath));
        MessageResponse faulted = Host.Run(dm => dm.ScanAsync(StartedHost.NewRequest(), null)).Last();
        Assert.Equal(nameof(EDriverUpdateErrorCode.ScanServiceFailed), faulted.ErrorDetails.ErrorNumber);
    }

    private sealed class FaultingBdb(string catalogPath) : BradburyUpdateService(catalogPath), IBradburyAPIs
    {
        /// <summary>
        /// new hides the base method. Because the class lists IBradburyAPIs again, calls made
        /// through that interface reach this faulting version.
        /// </summary>
        public new Task GetApplicableUpdatesDataAsync(string clientRequestId, ApplicationInfo applicationInfo, ProxyInfo proxy, Uri catalogLocation, Dictionary<string, object> extendedParameters) =>
            Task.FromException(new InvalidOperationException("scan could not start"));
    }

    [Fact]
    public void Pre_check_failures_end_the_scan_in_an_error_response()
    {
        Host.Agent.ExternalPlugins.Clear();
        // With no BDB plugin and the service marked as not running, the scan ends with NotRunning
        // and an Error scan status.
        RegistryUtility.ServiceRunning = false;
        MessageResponse notLoaded = Host.Run(dm => dm.ScanAsync(StartedHost.NewRequest(), null)).Last();
        Assert.Equal(nameof(EDriverUpdateErrorCode.NotRunning), notLoaded.ErrorDetails.ErrorNumber);
        Assert.Equal(EDriverScanStatus.Error, Host.DataStore.Scans.Last().Status);

        Host.Agent.ExternalPlugins.Add(Host.Bdb);
        Host.Bdb.StepDelayMilliseconds = 1000;
        // Another client starts a BDB scan without awaiting it. After 1.5 s the stub is still
        // busy, so this scan fails with Busy and names that client as owner.
        Host.Bdb.GetApplicableUpdatesDataAsync("another client", new ApplicationInfo("other", "1", false), null, null, null);
        Thread.Sleep(1500);
        MessageResponse busy = Host.Run(dm => dm.ScanAsync(StartedHost.NewRequest(), null)).Last();
        Assert.Equal(nameof(ServiceStates.Busy), busy.ErrorDetails.ErrorNumber);
        Assert.Equal("another client", ((DriverUpdateProgressResponse)busy.ResponseData).DriverOperationInfo.Owner);
        // The test waits for the other client's scan to finish so the BDB is idle for later tests.
        SpinWait.SpinUntil(() => Host.DriverManager.GetCurrentBdbStateAsync().Result == "Idle", 5000);
    }

    [Fact]
    public void Bdb_proxy_address_keeps_its_scheme_and_gets_http_when_it_has_none()
    {
        // An address with a scheme keeps it, one without a scheme gets http, and the port is
        // appended in both cases.
        Assert.Equal("https://proxy.example:8443/", DriverHelper.Instance.GetBdbProxyInfo(new Proxy { ProxyAddress = "https://proxy.example", ProxyPort = 8443, ProxyUserName = "corp\\scan" }).Address.ToString());
        Assert.Equal("http://proxy.example:8080/", DriverHelper.Instance.GetBdbProxyInfo(new Proxy { ProxyAddress = "proxy.example", ProxyPort = 8080, ProxyUserName = "corp\\scan" }).Address.ToString());
    }

    [Fact]
    public void Reclassification_is_asked_for_by_the_commercial_processor_and_not_by_the_consumer_one()
    {
        Host.Scan();
        List<DriverScanDetails> commercial = Host.DataStore.GetLastScanDriverDetailsAsync().Result;
        List<DriverScanDetails> consumer = Host.DataStore.GetLastScanDriverDetailsAsync().Result;
        commercial.ForEach(d => d.ReclassifiedDriverImportance = null);
        // The processor runs with one request detail in DriverHelper's shared list, which is
        // cleared in finally so other tests start with an empty list.
        DriverHelper.Instance.AddRequestDetail(new RequestWrapper { RequestDetails = StartedHost.NewRequest() });
        try
        {
            DriverUpdateDependencyResolver.InitializeDependencies.GetRequiredService<IDriverProcessor>().ProcessDriverClassification(commercial);
            // The commercial processor reclassifies APP5Z as Recommended, while the consumer
            // processor leaves every importance null.
            Assert.Equal("Recommended", commercial.Single(d => d.DriverId == "APP5Z").ReclassifiedDriverImportance);
            commercial.ForEach(d => d.ReclassifiedDriverImportance = null);
            new ConsumerDriverProcessor().ProcessDriverClassification(consumer);
            Assert.All(consumer, d => Assert.Null(d.ReclassifiedDriverImportance));
        }
        finally
        {
            DriverHelper.Instance.GetRequestDetailList().Clear();
        }
    }
}

/*
 * Tests the driver manager's query methods on the shared started host. They cover looking up
 * result codes in an install response, grouping saved installs under restore points, mapping the
 * system restore status, and processing a custom catalog with a retry. The inputs come from real
 * scans and installs on the host. The custom catalog test switches custom mode back off in finally
 * so later scans use the normal catalog.
 */
using Microsoft.Extensions.DependencyInjection;
using Torritix.DordeTor.Client.Agent.CustomCatalogManager;
using Torritix.DordeTor.Client.Agent.CustomCatalogManager.Interface;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Tests;

public class QueryTests(StartedHost host) : HostTest(host)
{
    [Fact]
    public async Task Result_code_lookup_finds_a_drivers_code_and_rejects_others()
    {
        DriverUpdateProgressResponse install = Host.Install(Host.Scan().DriverDetails.Where(d => d.DriverId is "APP5Z" or "AUD7X2").ToList());

        // Success is a code one of the installed drivers got. InventoryFailed, which neither
        // driver got, and an unknown string both give false.
        Assert.True(await Host.DriverManager.ResultCodeExistsInDriverInstallInfoAsync(install, "Success"));
        Assert.False(await Host.DriverManager.ResultCodeExistsInDriverInstallInfoAsync(install, "InventoryFailed"));
        Assert.False(await Host.DriverManager.ResultCodeExistsInDriverInstallInfoAsync(install, "NotACode"));
    }

    [Fact]
    public async Task Restore_points_group_the_latest_installs_drivers_under_their_restore_point()
    {
        List<DriverScanDetails> drivers = Host.Scan().DriverDetails;
        Host.Install(drivers.Where(d => d.DriverId is "APP5Z" or "AUD7X2").ToList());

        // Only the latest install's drivers are grouped, here under restore point 41, as AUD7X2
        // then APP5Z with their type names.
        RestorePointDetails restorePoint = Assert.Single(await Host.DriverManager.GetFilteredRestorePointDetailsAsync());
        Assert.Equal(41, restorePoint.RestorePointInfo.ID);
        Assert.Equal(new[] { ("AUD7X2", "Driver"), ("APP5Z", "APAC") }, restorePoint.RestorePointDriverDetails.Select(d => (d.DriverId, d.DriverTypeName)));

        // A later BIOS-only install has no restore point, so the filtered list becomes empty: only
        // the most recent install counts.
        Host.Install(drivers.Where(d => d.DriverId == "BIOS01A").ToList());
        Assert.Empty(await Host.DriverManager.GetFilteredRestorePointDetailsAsync());
    }

    [Theory]
    [InlineData(0u, ERestorePoint.RestoreSuccess)]
    [InlineData(1u, ERestorePoint.RestoreFail)]
    [InlineData(2u, ERestorePoint.NotRestore)]
    [InlineData(7u, ERestorePoint.RestoreNotExecuted)]
    public async Task Last_restore_status_maps_the_system_restore_status(uint status, ERestorePoint expected)
    {
        // The static status is set directly, and each raw value maps to one outcome: 0 success, 1
        // fail, 2 not restored, 7 not executed.
        SystemRestore.LastRestoreStatus = status;

        Assert.Equal(expected, await Host.DriverManager.GetLastRestoreStatusAsync());
    }

    [Fact]
    public async Task Custom_catalog_is_retried_once_on_failure_and_its_uri_reaches_the_scan()
    {
        // The concrete handler is pulled from the plugin's container so its ProcessedCount can be
        // read before and after each call.
        var handler = (CustomCatalogHandler)DriverUpdateDependencyResolver.InitializeDependencies.GetRequiredService<ICustomCatalogHandler>();
        // No file exists at this location yet, so the first calls fail.
        string customCatalog = Path.Combine(Host.Folder, "custom-catalog.json");
        Host.DataStore.AppSettings[EAppSetting.CustomCatalogMode] = "True";
        Host.DataStore.AppSettings[EAppSetting.CustomCatalogLocation] = customCatalog;
        try
        {
            int processed = handler.ProcessedCount;
            // A failing call processes twice, the first try plus one retry, and returns
            // CustomErrorCode. The second call shows the count again grows by two.
            Assert.Equal(CustomCatalogRetryCodes.CustomErrorCode, await Host.DriverManager.ProcessCustomCatalogAsync(EScanSource.UI));
            Assert.Equal(processed + 2, handler.ProcessedCount);
            Assert.Equal(CustomCatalogRetryCodes.CustomErrorCode, await Host.DriverManager.ProcessCustomCatalogAsync(EScanSource.UI));
            Assert.Equal(processed + 4, handler.ProcessedCount);

            // The catalog, minus its first applicable entry, is moved to the custom location. A
            // scan that uses it should then lack BIOS01A.
            Host.EditCatalog(catalog => catalog["Applicable"].AsArray().RemoveAt(0));
            File.Move(Host.CatalogPath, customCatalog);
            Host.EditCatalog(_ => { });
            Assert.Equal(CustomCatalogRetryCodes.Success, await Host.DriverManager.ProcessCustomCatalogAsync(EScanSource.UI));
            // BIOS01A missing from the scan shows that the custom catalog location reached the
            // scan.
            Assert.DoesNotContain(Host.Scan().DriverDetails, d => d.DriverId == "BIOS01A");
        }
        finally
        {
            // Only custom mode is switched off; the location setting stays as set.
            Host.DataStore.AppSettings[EAppSetting.CustomCatalogMode] = "False";
        }
    }
}

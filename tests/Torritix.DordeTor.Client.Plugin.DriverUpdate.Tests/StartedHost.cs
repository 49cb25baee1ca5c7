using System.Net;
using System.Text.Json;
using Torritix.DCF.UA.Bradbury.API.Updates;
using Torritix.DordeTor.Client.Agent.Host;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.Plugin.DriverUpdate;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Stubs.ReclassificationServer;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Tests;

/// <summary>
/// Together with the assembly-wide switch that turns off parallel runs, this gives every test class
/// one shared StartedHost in sequence.
/// </summary>
[CollectionDefinition(Name)]
public class HostCollection : ICollectionFixture<StartedHost>
{
    public const string Name = "started host";
}

/// <summary>A test on the started host, which it finds as the example's catalog and the BDB service loaded and running.</summary>
[Collection(HostCollection.Name)]
public abstract class HostTest
{
    protected HostTest(StartedHost host)
    {
        Host = host;
        // The host is shared, so an empty edit rewrites the catalog from the example's and undoes
        // any edit an earlier test left behind.
        host.EditCatalog(_ => { });
        host.Bdb.StepDelayMilliseconds = 0;
        host.Agent.ExternalPlugins.Clear();
        host.Agent.ExternalPlugins.Add(host.Bdb);
        RegistryUtility.ServiceInstalled = RegistryUtility.ServiceRunning = true;
    }

    protected StartedHost Host { get; }
}

/// <summary>
/// The plug-in as the agent starts it, once for all tests (its resolver and helper are process-wide): a commercial
/// device with the example's catalog and SDU csv, copied to a folder of its own, and the reclassification server.
/// </summary>
public sealed class StartedHost : IDisposable
{
    /// <summary>
    /// This walks five directories up from the test output folder to the repository's example
    /// folder.
    /// </summary>
    public static readonly string Example = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../example"));

    private readonly HttpListener reclassificationServer;

    public StartedHost()
    {
        // Copies go to a temporary folder so that catalog edits and writes never touch the
        // example's files.
        Folder = Directory.CreateTempSubdirectory("driverupdate-tests").FullName;
        Directory.CreateDirectory(Path.Combine(Folder, "SDU"));
        File.Copy(Path.Combine(Example, "data/SDU/SDU-20261101.CSV"), Path.Combine(Folder, "SDU/SDU-20261101.CSV"));
        CatalogPath = Path.Combine(Folder, "catalog.json");
        File.Copy(Path.Combine(Example, "catalog.json"), CatalogPath);
        // The listener holds a fixed port until Dispose stops it.
        reclassificationServer = ReclassificationServer.Start(47311, Path.Combine(Example, "labels.json"));
        DataStore = new CentralDataStore
        {
            ProjectType = EProjectType.DordeTorForPCs,
            FirstServiceStart = true,
            Device = new DeviceDetails { ServiceTag = "ST7Q2X9", Model = "Latitude 7450", OperatingSystem = "Windows 11 Pro" },
            Install = new InstallDetails { Version = "5.2.0", ProgramDataDir = Folder, ProgramDataBDBDir = Folder },
            AppSettings = { [EAppSetting.EnableFullPackage] = "True" },
        };
        Policy = new PolicyManager { EnabledFeatures = [EFeatureName.DriverBSODRate, EFeatureName.InventoryDataRequired, EFeatureName.DriverImportanceClassification, EFeatureName.BaselineComplianceDriverUpdate, EFeatureName.BiosPasswordSupport, EFeatureName.DriverScanOnCatalogChangeEnabled] };
        Bdb = new BradburyUpdateService(CatalogPath, 0, "4.2.0");
        SystemRestore.RestorePoints.Add((41, "Torritix Client Management Service"));
        Agent.InternalPlugins.AddRange([Policy, Scheduler, Notifications, new MyAccount { AccessToken = "token" }, Bios, Uploads]);
        Agent.ExternalPlugins.Add(Bdb);
        DriverManager = new DriverManager(Agent);
        // The resolver is first asked before the data store's plug-in has loaded, and gives no services then.
        Assert.Null(DriverUpdateDependencyResolver.InitializeDependencies);
        // The data store is added only after the null check, so the plug-in's start can resolve
        // its services.
        Agent.InternalPlugins.Add(DataStore);
        DriverManager.OnStartPlugin();
        // This waits up to 30 seconds for the weekly job as the sign that start has finished. The
        // result is not checked here; StartTests asserts the registration.
        SpinWait.SpinUntil(() => Agent.IsRegisteredForEvent("DriverModelUpdateWeeklyJob"), 30000);
        Thread.Sleep(500);
    }

    public string Folder { get; }
    public string CatalogPath { get; }
    public StandInAgent Agent { get; } = new();
    public CentralDataStore DataStore { get; }
    public PolicyManager Policy { get; }
    public Scheduler Scheduler { get; } = new();
    public NotificationManager Notifications { get; } = new();
    public BiosCredentialManager Bios { get; } = new() { Password = "bios-secret" };
    public FileUpload Uploads { get; } = new();
    public BradburyUpdateService Bdb { get; }
    public IDriverManager DriverManager { get; }

    public static RequestDetails NewRequest() => new() { RequestId = Guid.NewGuid().ToString(), ScanSource = EScanSource.UI, LaunchContext = ELaunchContext.ManualLaunch };

    /// <summary>Runs a requested operation and returns every response it sent, up to its final one; observe sees each as it comes.</summary>
    public List<MessageResponse> Run(Func<IDriverManager, Task> operation, Action<MessageResponse> observe = null)
    {
        var responses = new List<MessageResponse>();
        var final = new TaskCompletionSource();
        EventHandler<MessageResponse> collect = (_, response) =>
        {
            // Responses can arrive on other threads while the list is copied below.
            lock (responses)
            {
                responses.Add(response);
                observe?.Invoke(response);
            }
            // Either an error or a progress response marked final ends the run. TrySetResult
            // ignores any later ones.
            if (response.ErrorDetails != null || (response.ResponseData as DriverUpdateProgressResponse)?.IsFinalResponse == true)
            {
                final.TrySetResult();
            }
        };
        DriverManager.DriverProgressChangedEvent += collect;
        try
        {
            // The operation's task can finish before its final response is sent, so the wait below
            // is on that response.
            operation(DriverManager).GetAwaiter().GetResult();
            Assert.True(final.Task.Wait(TimeSpan.FromSeconds(60)), "no final response");
            lock (responses)
            {
                // The caller gets a copy that late responses cannot change.
                return responses.ToList();
            }
        }
        finally
        {
            // Unsubscribing keeps later runs from collecting into this list.
            DriverManager.DriverProgressChangedEvent -= collect;
        }
    }

    /// <summary>Scans as the UI does and returns the final response's data.</summary>
    public DriverUpdateProgressResponse Scan() => (DriverUpdateProgressResponse)Run(dm => dm.ScanAsync(NewRequest(), null)).Last().ResponseData;

    /// <summary>Downloads and installs the drivers as the UI does, in the given launch context, and returns the final response's data.</summary>
    public DriverUpdateProgressResponse Install(List<DriverScanDetails> drivers, ELaunchContext launchContext = ELaunchContext.ManualLaunch)
    {
        RequestDetails request = NewRequest();
        request.LaunchContext = launchContext;
        return (DriverUpdateProgressResponse)Run(dm => dm.DownloadInstallAsync(request, null, drivers)).Last().ResponseData;
    }

    /// <summary>Replaces the catalog the BDB stand-in reads with the example's, changed by the given edit.</summary>
    public void EditCatalog(Action<System.Text.Json.Nodes.JsonNode> edit)
    {
        // The edit always starts from the example's catalog, so edits never accumulate.
        var catalog = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Example, "catalog.json")));
        edit(catalog);
        File.WriteAllText(CatalogPath, catalog.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Dispose()
    {
        reclassificationServer.Stop();
        Directory.Delete(Folder, true);
    }
}

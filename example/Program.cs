// The example host: does the DordeTor agent's part for the DriverUpdate plug-in on the stand-ins of stubs/.
// Usage: dotnet run --project example -- <host.json>, then one command a line on standard input.
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.DCF.UA.Bradbury.API.Updates;
using Torritix.DordeTor.Client.Agent.Host;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DownloadManager;
using Torritix.DordeTor.Client.Plugin.DriverUpdate;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Utilities;

// Printed for any word not matched below. That includes install, download and resultcode when
// their when-guards fail, such as install with no ids.
const string Usage = "commands: scan [force] | silentscan | install <ids|all> | silentinstall [ids|all] | download <ids|all> | cancel | wait | progress | resultcode <code> | components | restorepoints | restorestatus | bdbstate | servicetype | customcatalog | weekly | catalogchanged | quit";
// Used both by Print and by the host.json read: enums travel as their names, and host.json keys
// match properties in any letter case.
var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() }, PropertyNameCaseInsensitive = true };
// Each value becomes one JSON line on standard output, so event output and command results
// interleave in the order they arrive.
void Print(object value) => Console.WriteLine(JsonSerializer.Serialize(value, json));

// Exactly one argument, the path of host.json, is accepted; anything else exits with code 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <host.json>");
    return 2;
}
string hostFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
// Relative paths in host.json resolve against its folder rather than the working directory. Null
// or empty passes through, and a rooted path stays as given because Path.Combine then drops the
// first part. With host.json in /h, "bdb.json" gives /h/bdb.json.
string InHostFolder(string path) => string.IsNullOrEmpty(path) ? path : Path.GetFullPath(Path.Combine(hostFolder, path));
// Keys missing from host.json keep the defaults set in HostSettings.
HostSettings host = JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(args[0]), json);

// The stand-ins, seeded from host.json.
CentralDataStore dataStore = host.DataStore;
dataStore.Install.ProgramDataDir = InHostFolder(dataStore.Install.ProgramDataDir);
dataStore.Install.ProgramDataBDBDir = InHostFolder(dataStore.Install.ProgramDataBDBDir);
// The custom catalog path is rewritten only when host.json sets one.
if (dataStore.AppSettings.TryGetValue(EAppSetting.CustomCatalogLocation, out string customCatalog))
{
    dataStore.AppSettings[EAppSetting.CustomCatalogLocation] = InHostFolder(customCatalog);
}
var scheduler = new Scheduler();
// Built even when Bdb.Loaded is false, so the catalogchanged command can still raise its event.
var bdb = new BradburyUpdateService(InHostFolder(host.Bdb.Catalog), host.Bdb.StepDelayMilliseconds, host.Bdb.Version);
var agent = new StandInAgent();
agent.InternalPlugins.AddRange([dataStore, new PolicyManager { EnabledFeatures = host.EnabledFeatures }, scheduler, new NotificationManager(),
    new MyAccount { AccessToken = host.AccessToken }, new BiosCredentialManager { Password = host.BiosPassword, ErrorCode = host.BiosErrorCode }, new FileUpload()]);
// Only a loaded BDB is offered to the plug-in among the agent's external plug-ins.
if (host.Bdb.Loaded)
{
    agent.ExternalPlugins.Add(bdb);
}
RegistryUtility.ServiceInstalled = host.Bdb.Installed;
RegistryUtility.ServiceRunning = host.Bdb.Running;
// Each restore point from host.json becomes a (sequence number, description) pair.
SystemRestore.RestorePoints.AddRange(host.RestorePoints.Select(point => (point.SequenceNumber, point.Description)));
SystemRestore.LastRestoreStatus = host.LastRestoreStatus;
DownloadManager.MirrorFolder = InHostFolder(host.DownloadMirror);

// The agent loads the plug-in.
IDriverManager driverManager = new DriverManager(agent);
Print(driverManager.GetAgentPluginInfo());
// These hold the final responses of the last scan and of the last download or install. Drivers
// picks from lastScan and resultcode reads lastInstall.
DriverUpdateProgressResponse lastScan = null, lastInstall = null;
// Completed by the next final or failed progress event; asynchronous continuations keep the
// awaiting wait command from resuming on the thread that raises the event.
var finalResponse = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
driverManager.DriverProgressChangedEvent += (_, response) =>
{
    Print(response);
    // An event carrying ErrorDetails also ends the operation, even when IsFinalResponse is false.
    if (response.ResponseData is DriverUpdateProgressResponse progress && (progress.IsFinalResponse || response.ErrorDetails != null))
    {
        // Every category but Scan, download included, lands in lastInstall.
        if (progress.OperationCategory == EDriverOperationCategory.Scan)
        {
            lastScan = progress;
        }
        else
        {
            lastInstall = progress;
        }
        // TrySetResult is used because more than one final event can reach the same source before
        // Requested replaces it; later calls do nothing.
        finalResponse.TrySetResult();
    }
};
driverManager.OnStartPlugin();
// Commands are held back until the plug-in has registered for the weekly job, polled every 50 ms,
// so that weekly can raise it. The loop does not end if that registration never happens.
while (!agent.IsRegisteredForEvent("DriverModelUpdateWeeklyJob"))
{
    Thread.Sleep(50);
}

// Each request gets a new GUID as its id and is marked as a manual launch from the UI.
RequestDetails NewRequest() => new RequestDetails { RequestId = Guid.NewGuid().ToString(), ScanSource = EScanSource.UI, LaunchContext = ELaunchContext.ManualLaunch };
// "all" selects every driver of the last scan only when it is the sole argument; otherwise ids are
// matched against DriverId, so "all x" looks for the ids "all" and "x". With no scan yet, the list
// is empty.
List<DriverScanDetails> Drivers(string[] ids) => ids.Length == 1 && ids[0] == "all"
    ? lastScan?.DriverDetails ?? new List<DriverScanDetails>()
    : lastScan?.DriverDetails?.Where(driver => ids.Contains(driver.DriverId)).ToList() ?? new List<DriverScanDetails>();
Task Requested(Func<Task> operation)
{
    // The source is replaced before the operation starts so that wait waits for this operation.
    // Replacing it afterwards would let an early final event complete the old source and be lost.
    finalResponse = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    return operation();
}

string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces give no empty words, and a blank line is skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    string[] arguments = words[1..];
    switch (words[0])
    {
        case "scan":
            // force may appear anywhere among the arguments; the session id is null.
            await Requested(() => driverManager.ScanAsync(NewRequest(), null, isForce: arguments.Contains("force")));
            break;
        case "silentscan":
            // The parameterless overloads return their response, which is printed here rather than
            // waited for through finalResponse.
            Print(await driverManager.ScanAsync());
            break;
        case "install" when arguments.Length > 0:
            await Requested(() => driverManager.DownloadInstallAsync(NewRequest(), null, Drivers(arguments)));
            break;
        case "silentinstall":
            // Without arguments, an empty driver list is passed.
            Print(await driverManager.DownloadInstallAsync(arguments.Length == 0 ? new List<DriverScanDetails>() : Drivers(arguments)));
            break;
        case "download" when arguments.Length > 0:
            await Requested(() => driverManager.DownloadFilesAsync(NewRequest(), null, Drivers(arguments)));
            break;
        case "cancel":
            // Cancel leaves finalResponse as it is, so a following wait still waits on the source
            // of the operation being cancelled.
            await driverManager.CancelAsync(NewRequest(), null);
            break;
        case "wait":
            // Blocks further commands until the current source completes. Before any requested
            // operation, it waits on the first source, which only a final or failed event
            // completes.
            await finalResponse.Task;
            break;
        case "progress":
            Print(await driverManager.GetCurrentDriverProgressAsync());
            break;
        case "resultcode" when arguments.Length == 1:
            // Prints false without calling the plug-in when no download or install has finished
            // yet.
            Print(lastInstall != null && await driverManager.ResultCodeExistsInDriverInstallInfoAsync(lastInstall, arguments[0]));
            break;
        case "components":
            Print(await driverManager.GetInstalledComponentListAsync(NewRequest()));
            break;
        case "restorepoints":
            Print(await driverManager.GetFilteredRestorePointDetailsAsync());
            break;
        case "restorestatus":
            Print(await driverManager.GetLastRestoreStatusAsync());
            break;
        case "bdbstate":
            Print(await driverManager.GetCurrentBdbStateAsync());
            break;
        case "servicetype":
            Print(await driverManager.GetServiceTypeAsync());
            break;
        case "customcatalog":
            Print(await driverManager.ProcessCustomCatalogAsync(EScanSource.UI));
            break;
        case "weekly":
            // Raises the event the plug-in registered for, as the scheduler would on the weekly
            // run.
            agent.RaiseEvent("DriverModelUpdateWeeklyJob");
            break;
        case "catalogchanged":
            bdb.RaiseCatalogChanged();
            // Shows the scheduler's registrations after the catalog change, with their event names
            // and configurations.
            Print(scheduler.Registrations.Select(registration => new { registration.EventName, registration.Configuration }));
            break;
        case "quit":
            // Stops the plug-in and exits with 0 at once; reaching the end of input does the same
            // after the loop.
            driverManager.OnStopPlugin();
            return 0;
        default:
            Console.WriteLine(Usage);
            break;
    }
}
driverManager.OnStopPlugin();
return 0;

/// <summary>host.json: what the stand-ins are seeded with.</summary>
internal sealed class HostSettings
{
    public CentralDataStore DataStore { get; set; } = new();
    public HashSet<EFeatureName> EnabledFeatures { get; set; } = new();
    public string AccessToken { get; set; }
    public string BiosPassword { get; set; }
    public EOnPremManagerReturnCode BiosErrorCode { get; set; }
    public BdbSettings Bdb { get; set; } = new();
    public List<RestorePointSetting> RestorePoints { get; set; } = new();
    /// <summary>
    /// Defaults to 3 when host.json omits it.
    /// </summary>
    public uint LastRestoreStatus { get; set; } = 3;
    public string DownloadMirror { get; set; }
}

internal sealed class BdbSettings
{
    /// <summary>
    /// BDB counts as loaded, installed and running unless host.json says otherwise.
    /// </summary>
    public bool Loaded { get; set; } = true;
    public bool Installed { get; set; } = true;
    public bool Running { get; set; } = true;
    public string Catalog { get; set; }
    /// <summary>
    /// Passed to BradburyUpdateService as its step delay; the default of 0 lets its progress steps
    /// follow each other without a pause.
    /// </summary>
    public int StepDelayMilliseconds { get; set; }
    public string Version { get; set; } = "1.0";
}

internal sealed class RestorePointSetting
{
    public uint SequenceNumber { get; set; }
    public string Description { get; set; }
}

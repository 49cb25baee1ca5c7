/*
 * Checks the state of the plugin once the shared host has started it. This covers the services its
 * dependency container resolves, the weekly model-update job it registers with the scheduler, and
 * its answers to the service type and BDB state queries.
 */
using Microsoft.Extensions.DependencyInjection;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Processor;
using Xunit;

namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Tests;

public class StartTests(StartedHost host) : HostTest(host)
{
    [Fact]
    public void Started_plugin_resolves_every_registered_service()
    {
        IServiceProvider services = DriverUpdateDependencyResolver.InitializeDependencies;

        // The commercial processor is the registered IDriverProcessor, and exactly four
        // IBaseHandler implementations are registered.
        Assert.IsType<CommercialDriverProcessor>(services.GetRequiredService<IDriverProcessor>());
        Assert.Equal(4, services.GetServices<IBaseHandler>().Count());
        // The test configuration sets no reclassification URL.
        Assert.Null(DriverUpdateDependencyResolver.ApplicationConfiguration["DriverReclassificationUrl"]);
        foreach (Type service in new[] { typeof(IFlowManager), typeof(IMessageRouterManager), typeof(IMessageTracker), typeof(IExternalHandler), typeof(IScanResponseHandler), typeof(IInstallResponseHandler), typeof(IDbHandler), typeof(IBsodHandler), typeof(ICsvReader), typeof(IUploadLogsHandler), typeof(IDriverModelUpdate), typeof(ISystemRestoreHandler), typeof(IDriverImportanceReclassification), typeof(IDriverReclassificationApi), typeof(IDependentPluginHelper) })
        {
            // GetService returns null for an unregistered type, so each listed interface must have
            // a registration.
            Assert.NotNull(services.GetService(service));
        }
    }

    [Fact]
    public async Task Started_plugin_registers_the_weekly_job_and_answers_its_service_state()
    {
        Assert.Contains(host.Scheduler.Registrations, registration => registration.EventName == "DriverModelUpdateWeeklyJob");
        Assert.Equal(EServiceType.DriverManager, await host.DriverManager.GetServiceTypeAsync());
        // A freshly started plugin reports the BDB as Idle.
        Assert.Equal("Idle", await host.DriverManager.GetCurrentBdbStateAsync());
    }
}

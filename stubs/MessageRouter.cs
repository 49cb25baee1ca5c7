// Stand-in for the agent's message routing (Torritix.DordeTor.Client.MessageRouter, .Diagnostics, .ServiceRegistry):
// the router that hands commands to handlers and responses to clients, the flow manager that runs a flow's steps,
// the progress watchdog and the plug-in resolver.
namespace Torritix.DordeTor.Client.MessageRouter
{
    using System.Collections.Concurrent;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.DependencyInjection.Extensions;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter.Handler;

    /// <summary>A client of the router that is told of every response sent to the internal clients.</summary>
    public interface IInternalEventClient
    {
        Task NotifyAsync(MessageResponse eventMessage);
    }

    public interface IMessageRouterManager
    {
        void RegisterForInternalEvent(IInternalEventClient client);

        void SendMessageToInternalClient(MessageResponse response);

        /// <summary>Hands the command to the handler whose class is named MessageId + "Api".</summary>
        void RouteMessage(BaseCommand command);
    }

    public class MessageRouterManager(IServiceProvider serviceProvider) : IMessageRouterManager
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MessageRouterManager));
        private readonly List<IInternalEventClient> clients = new();

        public void RegisterForInternalEvent(IInternalEventClient client)
        {
            lock (clients)
            {
                clients.Add(client);
            }
        }

        public void SendMessageToInternalClient(MessageResponse response)
        {
            IInternalEventClient[] registered;
            lock (clients)
            {
                registered = clients.ToArray();
            }
            foreach (IInternalEventClient client in registered)
            {
                client.NotifyAsync(response).GetAwaiter().GetResult();
            }
        }

        public void RouteMessage(BaseCommand command)
        {
            IBaseHandler handler = serviceProvider.GetServices<IBaseHandler>().FirstOrDefault(h => h.GetType().Name == command.MessageId + "Api");
            if (handler == null)
            {
                Logger.Error($"No handler for message {command.MessageId}");
                return;
            }
            handler.Invoke(command);
        }
    }

    public static class MessageRouterContainer
    {
        public static void InitializeMessageRouter(IServiceCollection services, List<EClientSource> clientSources)
        {
            LogManager.GetLogger(typeof(MessageRouterContainer)).Debug($"Message router for {string.Join(", ", clientSources)}");
            services.TryAddSingleton<IMessageRouterManager, MessageRouterManager>();
        }
    }

    public interface IMessageTracker
    {
        void Register(EMessageTrackerkey key, Action onTimeout, int seconds);

        void ResetProgress(EMessageTrackerkey key);

        void UnRegister(EMessageTrackerkey key);
    }

    /// <summary>A watchdog per key: calls back once when no progress came within the seconds given.</summary>
    public class MessageTracker : IMessageTracker
    {
        private readonly ConcurrentDictionary<EMessageTrackerkey, (Timer Timer, int Seconds)> trackers = new();

        public void Register(EMessageTrackerkey key, Action onTimeout, int seconds)
        {
            UnRegister(key);
            var timer = new Timer(_ =>
            {
                if (trackers.TryRemove(key, out var tracker))
                {
                    tracker.Timer.Dispose();
                    onTimeout();
                }
            });
            trackers[key] = (timer, seconds);
            timer.Change(seconds * 1000, Timeout.Infinite);
        }

        public void ResetProgress(EMessageTrackerkey key)
        {
            if (trackers.TryGetValue(key, out var tracker))
            {
                tracker.Timer.Change(tracker.Seconds * 1000, Timeout.Infinite);
            }
        }

        public void UnRegister(EMessageTrackerkey key)
        {
            if (trackers.TryRemove(key, out var tracker))
            {
                tracker.Timer.Dispose();
            }
        }
    }
}

namespace Torritix.DordeTor.Client.MessageRouter.Handler
{
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Logger;

    public interface IBaseHandler
    {
        void Invoke(BaseCommand message);
    }

    public abstract class BaseHandler(IMessageRouterManager messageRouterManager) : IBaseHandler
    {
        protected IMessageRouterManager MessageRouterManager { get; } = messageRouterManager;

        public virtual void Invoke(BaseCommand message)
        {
            LogManager.GetLogger(GetType()).Debug($"Handling {message.MessageId}.{message.Command}");
        }
    }
}

namespace Torritix.DordeTor.Client.Diagnostics
{
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Logger;
    using Torritix.DordeTor.Client.MessageRouter;

    public interface IFlowStep;

    public class FlowStep(string name, BaseCommand flowStepCommand, int timeout) : IFlowStep
    {
        public string Name { get; } = name;
        public BaseCommand FlowStepCommand { get; } = flowStepCommand;
        public int Timeout { get; } = timeout;
    }

    public interface IFlowManager
    {
        void Start(List<IFlowStep> flowSteps, IMessageRouterManager messageRouter, bool waitForCompletion);

        void SignalStepStatusChaged(string status);
    }

    /// <summary>
    /// Runs a flow's steps in order on its own task: each step's command goes through the router, then the step waits
    /// for a signal or its timeout (seconds). An Error signal or a timeout ends the flow. A signal carries no flow id:
    /// it ends every step that is waiting when it comes.
    /// </summary>
    public class FlowManager : IFlowManager
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(FlowManager));
        private readonly List<TaskCompletionSource<string>> waitingSteps = new();

        public void Start(List<IFlowStep> flowSteps, IMessageRouterManager messageRouter, bool waitForCompletion)
        {
            Task flow = Task.Run(() => RunAsync(flowSteps.Cast<FlowStep>().ToList(), messageRouter));
            if (waitForCompletion)
            {
                flow.GetAwaiter().GetResult();
            }
        }

        public void SignalStepStatusChaged(string status)
        {
            lock (waitingSteps)
            {
                waitingSteps.ForEach(step => step.TrySetResult(status));
                waitingSteps.Clear();
            }
        }

        private async Task RunAsync(List<FlowStep> steps, IMessageRouterManager messageRouter)
        {
            foreach (FlowStep step in steps)
            {
                var signal = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                lock (waitingSteps)
                {
                    waitingSteps.Add(signal);
                }
                Logger.Info($"Flow step {step.Name} started");
                try
                {
                    messageRouter.RouteMessage(step.FlowStepCommand);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Flow step {step.Name} failed: {ex.Message}");
                    signal.TrySetResult(FlowStateSignalStatus.Error.ToString());
                }
                bool signalled = await Task.WhenAny(signal.Task, Task.Delay(TimeSpan.FromSeconds(step.Timeout))).ConfigureAwait(false) == signal.Task;
                lock (waitingSteps)
                {
                    waitingSteps.Remove(signal);
                }
                string status = signalled ? signal.Task.Result : "Timeout";
                Logger.Info($"Flow step {step.Name} ended with {status}");
                if (!signalled || status == FlowStateSignalStatus.Error.ToString())
                {
                    return;
                }
            }
        }
    }
}

namespace Torritix.DordeTor.Client.ServiceRegistry
{
    using Torritix.Client.Framework.Interfaces;
    using Torritix.DordeTor.Client.DomainModel;

    public interface IPluginResolver
    {
        object GetInternalPlugin(IAgent agent, Type pluginInterface);

        object GetExternalPlugin(IAgent agent, Type pluginInterface, EServiceType serviceType = default);
    }

    /// <summary>Asks the agent for its loaded plug-ins and returns the first that has the interface, else null.</summary>
    public class PluginResolver : IPluginResolver
    {
        public object GetInternalPlugin(IAgent agent, Type pluginInterface) => agent?.GetLoadedPlugins(false).FirstOrDefault(pluginInterface.IsInstanceOfType);

        public object GetExternalPlugin(IAgent agent, Type pluginInterface, EServiceType serviceType = default) => agent?.GetLoadedPlugins(true).FirstOrDefault(pluginInterface.IsInstanceOfType);
    }
}

// Stand-in for the host agent's framework (Torritix.Client.Framework.*): the agent contract that the
// plug-in is constructed with, its plug-in info, scheduler configuration and the plug-in annotations.
namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    public interface IAgent
    {
        /// <summary>The plug-ins the agent has loaded: its own (internal) or those of other products (external).</summary>
        IEnumerable<object> GetLoadedPlugins(bool external);

        void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);

        void DynamicValueSet(string key, object value);
    }
}

namespace Torritix.Client.Framework.Common
{
    public class EventManagerArgs : EventArgs
    {
        public string EventName { get; set; }
    }

    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public Guid PluginGuid { get; set; }
        public bool PluginEnabled { get; set; }
    }

    public enum PrimaryTriggerCondition
    {
        TimeInterval,
        Weekly,
    }

    public enum SecondaryTriggerCondition
    {
        InFullPower,
    }

    public class SchedulerConfiguration
    {
        public PrimaryTriggerCondition PrimaryTriggerCondition { get; set; }
        public List<SecondaryTriggerCondition> SecondaryTriggerConditions { get; set; }
        public int TimeIntervalInMinutes { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute(Type publishedInterface) : Attribute
    {
        public Type PublishedInterface { get; } = publishedInterface;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}

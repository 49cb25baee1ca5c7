namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Implementations subscribe to the model update subject in RegisterForEvents.
    /// </summary>
    public interface IDriverModelUpdate
    {
        /// <summary>
        /// This method registers the subscriber to model update subject      
        /// </summary>
        void RegisterForEvents();
    }
}

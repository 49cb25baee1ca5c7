namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface
{
    /// <summary>
    /// Provides the access key in AES-encrypted form, not as plain text.
    /// </summary>
    public interface IDriverUpdateKeyProvider
    {
        /// <summary>
        /// Gets AES encrypted Access Key
        /// </summary>
        /// <returns>AES encrypted Access Key</returns>
        string GetAccessProviderKey();
    }
}

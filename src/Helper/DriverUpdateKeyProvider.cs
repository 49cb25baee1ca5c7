/*
 * Supplies the driver update plugin with the server access-provider key, read from
 * TorritixServerAccessProvider.
 */
using Torritix.DordeTor.Client.Plugin.DriverUpdate.Interface;
using Torritix.DordeTor.Client.Utilities.KeyCodeConverters;
namespace Torritix.DordeTor.Client.Plugin.DriverUpdate.Helper;

public class DriverUpdateKeyProvider : IDriverUpdateKeyProvider
{
    public string GetAccessProviderKey()
    {
        return TorritixServerAccessProvider.AccessProviderKey;
    }
}

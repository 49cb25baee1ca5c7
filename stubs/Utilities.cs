// Stand-in for the agent's utility libraries (Torritix.DordeTor.Client.Utilities.*, .Utility, .ApplicationCore):
// extension methods, retries, enum and JSON helpers, the system restore and registry facts of the device,
// the access provider key and the cab extractor (which hands on to Debian's gcab).
namespace Torritix.DordeTor.Client.Utilities
{
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Torritix.DordeTor.Client.DomainModel;
    using Torritix.DordeTor.Client.Utilities.Contracts;

    public static class Extension
    {
        public static T GetAsyncResult<T>(this Task<T> task) => task.ConfigureAwait(false).GetAwaiter().GetResult();

        public static void GetAsyncResult(this Task task) => task.ConfigureAwait(false).GetAwaiter().GetResult();

        public static long ToUnixTimeStamp(this DateTime dateTime) => new DateTimeOffset(dateTime).ToUnixTimeSeconds();

        public static bool EqualsAny<T>(this T value, params T[] candidates) => candidates.Any(candidate => Equals(value, candidate));

        public static bool EqualsIgnoreCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static bool EqualsAnyIgnoreCase(this string value, params string[] candidates) => candidates.Any(value.EqualsIgnoreCase);

        public static bool StrContains(this string value, string part, StringComparison comparison) =>
            value != null && part != null && value.Contains(part, comparison);

        public static bool GetBoolValueFromString(this string value) => bool.TryParse(value, out bool result) && result;

        public static string GetValueOrDefault(this string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

        public static string SecureStrToString(this SecureString secureString)
        {
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    public static class ExtensionUtility
    {
        public static bool GetBoolValueFromString(string value) => value.GetBoolValueFromString();
    }

    public static class JsonSerializerOptionsUtility
    {
        public static JsonSerializerOptions JsonSerializeOptions() => new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };
    }

    public static class ObjectSerializeDeserializeUtility
    {
        public static T ReadToObject<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonSerializerOptionsUtility.JsonSerializeOptions());
    }

    public static class EnumUtility<T> where T : struct, Enum
    {
        public static T TryParse(string value, T fallback) => Enum.TryParse(value, true, out T result) ? result : fallback;
    }

    public class RetryOption<T>
    {
        internal Func<T, int, bool> Condition { get; private set; } = (_, _) => false;
        internal int Interval { get; private set; }
        internal int Attempts { get; private set; }

        public RetryOption<T> RetryWhen(Func<T, int, bool> condition)
        {
            Condition = condition;
            return this;
        }

        public RetryOption<T> SetRetryInterval(int milliseconds)
        {
            Interval = milliseconds;
            return this;
        }

        public RetryOption<T> RetryAttempts(int attempts)
        {
            Attempts = attempts;
            return this;
        }
    }

    public static class RetryPolicyManager
    {
        /// <summary>Runs the action, and again after the interval while the condition holds, at most the given retries.</summary>
        public static async Task<T> ExecuteAsync<T>(Func<T> action, Action<RetryOption<T>> configure)
        {
            var options = new RetryOption<T>();
            configure(options);
            for (int retry = 0; ; retry++)
            {
                T result = action();
                if (retry >= options.Attempts || !options.Condition(result, retry))
                {
                    return result;
                }
                await Task.Delay(options.Interval).ConfigureAwait(false);
            }
        }
    }

    public static class CommonUtility
    {
        public static DebugLogsRequest GetDebugLogInfo(EDebugLogType logType) => new DebugLogsRequest { LogType = logType };
    }

    public interface ISystemRestore
    {
        uint GetLastRestoreStatus();

        uint GetRestorePointSequenceNumber(string description);
    }

    /// <summary>Windows system restore of the device: the restore points and last restore status it was given.</summary>
    public class SystemRestore : ISystemRestore
    {
        public static List<(uint SequenceNumber, string Description)> RestorePoints { get; } = new();

        /// <summary>0 restored, 1 failed, 2 not restored, other: no restore run.</summary>
        public static uint LastRestoreStatus { get; set; } = 3;

        public uint GetLastRestoreStatus() => LastRestoreStatus;

        public uint GetRestorePointSequenceNumber(string description)
        {
            lock (RestorePoints)
            {
                return RestorePoints.Where(point => point.Description == description).Select(point => point.SequenceNumber).DefaultIfEmpty(0u).Max();
            }
        }
    }

    /// <summary>The device's registry: whether the BDB service is installed and running, as it was given.</summary>
    public class RegistryUtility : IRegistryUtility
    {
        public static bool ServiceInstalled { get; set; } = true;
        public static bool ServiceRunning { get; set; } = true;

        public ESubAgentStatus ServiceRunningStatus(Type serviceInterface) =>
            !ServiceInstalled ? ESubAgentStatus.NotInstalled : !ServiceRunning ? ESubAgentStatus.NotRunning : ESubAgentStatus.Running;
    }

    public interface IHttpClientFactoryExtn;
    public class HttpClientFactoryExtn : IHttpClientFactoryExtn;
    public interface INetworkConnectionChecker;
    public class NetworkConnectionChecker : INetworkConnectionChecker;
    public interface IServiceWindowLauncher;
    public class ServiceWindowLauncher : IServiceWindowLauncher;
    public interface IDllImports;
    public class DllImports : IDllImports;
    public interface IProcessUtility;
    public class ProcessUtility : IProcessUtility;
}

namespace Torritix.DordeTor.Client.Utilities.Contracts
{
    using Torritix.DordeTor.Client.DomainModel;

    public interface IRegistryUtility
    {
        ESubAgentStatus ServiceRunningStatus(Type serviceInterface);
    }
}

namespace Torritix.DordeTor.Client.Utilities.KeyCodeConverters
{
    public static class TorritixServerAccessProvider
    {
        /// <summary>The stand-in's own key; the back-end addresses in endPoints.json are encrypted with it.</summary>
        public const string AccessProviderKey = "DordeTor-StandIn-AccessProvider-Key";
    }
}

namespace Torritix.DordeTor.Client.Utilities.CabLib
{
    using System.Diagnostics;

    public class CabExtractor(string cabPath)
    {
        /// <summary>Extracts the cab into the folder with gcab; true when gcab succeeded.</summary>
        public bool ExtractCabFilesWithPath(string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            using Process gcab = Process.Start(new ProcessStartInfo("gcab", ["-x", "-C", outputDirectory, cabPath]) { RedirectStandardError = true });
            gcab.StandardError.ReadToEnd();
            gcab.WaitForExit();
            return gcab.ExitCode == 0;
        }
    }
}

namespace Torritix.DordeTor.Client.Utility
{
    /// <summary>Marks the agent's utility namespace, which the plug-in imports.</summary>
    public static class UtilityNamespace;
}

namespace Torritix.DordeTor.Client.ApplicationCore
{
    /// <summary>Marks the agent's application-core namespace, which the plug-in imports.</summary>
    public static class ApplicationCoreNamespace;
}

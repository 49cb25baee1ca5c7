// Stand-in for the agent's service libraries (Torritix.DordeTor.Client.SecurityHelper, .RestFramework, .DownloadManager):
// AES decryption, the trusted-domain check, the REST client (HttpClient and System.Text.Json) and a download manager
// that copies from a local folder standing in for the vendor's download server.
namespace Torritix.DordeTor.Client.SecurityHelper
{
    using System.Security.Cryptography;
    using System.Text;
    using Microsoft.Extensions.Configuration;

    public interface IEncryptionDecryption
    {
        string DecryptString(string cipherText, string key, string salt = null);
    }

    /// <summary>AES-256-CBC: the key is SHA-256 of key + salt; the cipher text is base64 of the 16-byte IV and the encrypted UTF-8 text.</summary>
    public class EncryptionDecryption : IEncryptionDecryption
    {
        public string DecryptString(string cipherText, string key, string salt = null)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key + salt));
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }

    public interface ICertificateUtility
    {
        bool ValidateDomain(string url);
    }

    /// <summary>Checks a URL's host against the "TrustedDomains" of the configuration (a host or its sub-domains).</summary>
    public class CertificateUtility(IConfigurationRoot configuration) : ICertificateUtility
    {
        public bool ValidateDomain(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            return configuration.GetSection("TrustedDomains").GetChildren().Select(domain => domain.Value)
                .Any(domain => uri.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Torritix.DordeTor.Client.RestFramework
{
    using System.Net.Http.Json;
    using System.Text.Json;
    using Microsoft.Extensions.DependencyInjection;

    public enum EHttpRestVerb
    {
        Get,
        Post,
        Put,
        Delete,
    }

    public interface IRestClient
    {
        TResponse PerformAction<TRequest, TResponse>(EHttpRestVerb verb, string url, Dictionary<string, string> headers, TRequest body, Dictionary<string, string> queryParameters, out string error);
    }

    public class RestClient : IRestClient
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public TResponse PerformAction<TRequest, TResponse>(EHttpRestVerb verb, string url, Dictionary<string, string> headers, TRequest body, Dictionary<string, string> queryParameters, out string error)
        {
            string query = queryParameters == null ? string.Empty : string.Join("&", queryParameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value ?? string.Empty)}"));
            var request = new HttpRequestMessage(new HttpMethod(verb.ToString().ToUpperInvariant()), query.Length == 0 ? url : $"{url}?{query}");
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (body != null && verb != EHttpRestVerb.Get)
            {
                request.Content = JsonContent.Create(body, body.GetType());
            }
            try
            {
                using HttpResponseMessage response = Client.Send(request);
                string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    error = $"{(int)response.StatusCode} {content}";
                    return default;
                }
                error = null;
                return JsonSerializer.Deserialize<TResponse>(content);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                error = ex.Message;
                return default;
            }
        }
    }

    public static class RestClientServiceCollectionExtensions
    {
        public static IServiceCollection AddRestClient(this IServiceCollection services) => services.AddSingleton<IRestClient, RestClient>();
    }
}

namespace Torritix.DordeTor.Client.RestFramework.Contract
{
    /// <summary>Marks the REST framework's contract namespace, which the plug-in imports.</summary>
    public static class RestContractNamespace;
}

namespace Torritix.DordeTor.Client.DownloadManager
{
    using System.Net;
    using Microsoft.Extensions.DependencyInjection;

    public enum EDownloadStatus
    {
        Success,
        Failed,
    }

    public enum EBaseLocation
    {
        FtpBase,
    }

    public class ProgressEventArgs : EventArgs
    {
        public EDownloadStatus Status { get; set; }
        public string Message { get; set; }
    }

    public interface IDownloadManager
    {
        event EventHandler<ProgressEventArgs> DownloadCompleted;

        void DownLoad(string url, EBaseLocation baseLocation, string targetPath, IWebProxy proxy, bool resume);
    }

    /// <summary>
    /// Downloads on its own task from the folder that stands in for the vendor's download server (MirrorFolder, a host
    /// setting): the URL's path under that folder is copied to the target; DownloadCompleted tells the result.
    /// </summary>
    public class DownloadManager : IDownloadManager
    {
        public static string MirrorFolder { get; set; } = string.Empty;

        public event EventHandler<ProgressEventArgs> DownloadCompleted;

        public void DownLoad(string url, EBaseLocation baseLocation, string targetPath, IWebProxy proxy, bool resume)
        {
            Task.Run(() =>
            {
                var result = new ProgressEventArgs { Status = EDownloadStatus.Success };
                try
                {
                    string source = Path.Combine(MirrorFolder, new Uri(url).AbsolutePath.TrimStart('/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath)));
                    File.Copy(source, targetPath, true);
                }
                catch (Exception ex)
                {
                    result = new ProgressEventArgs { Status = EDownloadStatus.Failed, Message = ex.Message };
                }
                DownloadCompleted?.Invoke(this, result);
            });
        }
    }

    public static class DownloadManagerServiceCollectionExtensions
    {
        public static IServiceCollection AddDownloadManager(this IServiceCollection services) => services.AddSingleton<IDownloadManager, DownloadManager>();
    }
}

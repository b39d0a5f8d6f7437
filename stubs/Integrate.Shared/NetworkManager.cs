// Replaces the maker's shared library Integrate.SharedFunctions on this machine: a small working
// stand-in written from the manager's callers.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// HTTP calls to the cloud server.
    /// </summary>
    public class NetworkManager
    {
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly Log _log;

        public NetworkManager(Log log)
        {
            _log = log;
        }

        /// <summary>
        /// GETs the url and deserializes its JSON body; failures are logged and rethrown.
        /// </summary>
        public async Task<T> GetAsync<T>(string url)
        {
            try
            {
                using (var response = await _httpClient.GetAsync(url))
                {
                    response.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception e)
            {
                _log.LogError(nameof(NetworkManager) + " : GetAsync", $"GET {url} failed: {e.Message}");
                throw;
            }
        }
    }
}

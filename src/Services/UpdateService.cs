using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PriveVia.Services
{
    /// <summary>
    /// Chiede all'indirizzo AppSettings.UpdateCheckUrl la versione più recente.
    /// Senza indirizzo non chiama nessuno.
    /// </summary>
    public static class UpdateService
    {
        /// <returns>Il testo della versione più recente, se è più nuova di quella in uso; altrimenti null.</returns>
        public static async Task<string?> CheckForUpdates()
        {
            // Any failure, such as no network, the 5 s timeout or a version number too large for
            // Version.Parse, gives null, so the check never stops startup.
            try
            {
                var url = AppSettings.Load().UpdateCheckUrl;
                if (string.IsNullOrWhiteSpace(url))
                    return null;

                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var text = (await client.GetStringAsync(url)).Trim();
                // Takes the first run of 2 to 4 dotted numbers: "v1.4.2 beta" gives "1.4.2".
                var match = Regex.Match(text, @"\d+(\.\d+){1,3}");
                var current = typeof(UpdateService).Assembly.GetName().Version;
                // Missing parts compare lower, so an answer of "1.4" is not newer than an assembly
                // version of 1.4.0.0.
                return match.Success && current != null && Version.Parse(match.Value) > current ? match.Value : null;
            }
            catch
            {
                return null;
            }
        }
    }
}

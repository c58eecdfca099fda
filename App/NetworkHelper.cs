/*
 * Pings each listed address in order and stops at the first one that does not answer; an empty
 * list counts as reachable.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace App;

public static class NetworkHelper
{
    public static async Task<bool> CheckConnection(ILogger logger, List<string> addresses)
    {
        Ping client = new();
        try
        {
            foreach (string address in addresses)
            {
                var result = false;
                try
                {
                    PingReply pingReply = await client.SendPingAsync(address.Replace("http://", "").Replace("https://", "")
                        .Split("/")[0]);
                    result = pingReply.Status == IPStatus.Success;
                }
                catch (Exception ex)
                {
                    // When the ping throws, this logs the inner exception's message if there is
                    // one, then falls through as a failure.
                    logger.LogError("Failed to ping {address}: {exception}", address, ex.InnerException?.Message ?? ex.Message);
                }
                if (!result)
                {
                    logger.LogError("Could not reach {address}.", address);
                    return false;
                }
            }


            return true;
        }
        finally
        {
            client?.Dispose();
        }
    }
}

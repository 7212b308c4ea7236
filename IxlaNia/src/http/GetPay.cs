using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace IxlaNia.http;

/// <summary>
/// Picks the pay page: the first of the saved config's "link.pay" URLs that answers becomes
/// AccelTools.PayUrl. When none answers it stays empty.
/// </summary>
public class GetPay
{
    public void HostAsyncRequest()
    {
        string[] urlArr;
        try
        {
            var link = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig())).Value<JObject>("link");
            urlArr = (link?.Value<string>("pay") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch (Exception)
        {
            return;
        }

        using var httpClient = new HttpClient(new HttpClientHandler() { UseProxy = false });
        httpClient.Timeout = TimeSpan.FromSeconds(5);
        foreach (var url in urlArr)
        {
            try
            {
                using var response = httpClient.Send(new HttpRequestMessage(HttpMethod.Get, url));
                if (response.IsSuccessStatusCode)
                {
                    AccelTools.PayUrl = url;
                    return;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

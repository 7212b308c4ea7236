/*
 * Sends one API request, chosen by its key, to the server addresses stored in the saved config.
 * The constructor builds the JSON body once from GetUrl.BaseParams, brand, channel, version and
 * the caller's values. HostAsyncRequest first calls GetRequestUrls, which can also set the
 * timeout. It then posts the encrypted body to each URL in turn. The first reply that decrypts and
 * parses decides between Success and Failure. The whole call is synchronous, so callers run it on
 * a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaNia.http;

/// <summary>
/// One API request by key. The URLs come from the saved config's "&lt;key&gt;.url" and are tried in
/// order; the outcome is reported on the caller's thread through Success or Failure.
/// </summary>
public class GGBHttp
{
    private string mKey;
    private ICallBack callBack;
    private string reqParams;
    /// <summary>
    /// Seconds allowed per attempt. GetRequestUrls may replace it with the key's "timeout" value,
    /// and it always runs before any Post.
    /// </summary>
    private int timeOut = 5;

    public GGBHttp(string key, string brand, string channel, string version, Dictionary<string, object> parms, ICallBack callback)
    {
        this.mKey = key;
        this.callBack = callback;

        var d = GetUrl.BaseParams();
        d.Add("brand_id", brand);
        d.Add("channel", channel);
        d.Add("version", version);
        if (parms != null)
        {
            foreach (var item in parms)
            {
                // The indexer is used instead of Add, so a caller's key replaces an existing entry
                // instead of throwing.
                d[item.Key] = item.Value;
            }
        }
        this.reqParams = JsonConvert.SerializeObject(d);
    }

    public void HostAsyncRequest()
    {
        var urlArr = GetRequestUrls();
        if (urlArr.Length == 0)
        {
            callBack.Failure(mKey, "请求地址不存在");
            return;
        }

        foreach (var requestUrl in urlArr)
        {
            JObject result;
            try
            {
                result = JObject.Parse(AccelTools.DecryptResult(Post(requestUrl)));
            }
            catch (Exception)
            {
                // A network error, a non-success status or an unreadable reply moves on to the
                // next URL.
                continue;
            }

            if (result.Value<int>("code") == 0)
            {
                var data = result["data"];
                // A missing or JSON-null data field is passed on as "", so Success never gets
                // null.
                callBack.Success(mKey, data == null || data.Type == JTokenType.Null ? "" : data.ToString());
            }
            else
            {
                callBack.Failure(mKey, result.Value<string>("message"));
            }
            // Any parsed reply ends the loop, including one with an error code. Later URLs are
            // tried only after the earlier ones could not be read.
            return;
        }

        callBack.Failure(mKey, "请求地址无法访问");
    }

    private string Post(string requestUrl)
    {
        using var httpClient = new HttpClient(new HttpClientHandler() { UseProxy = false });
        httpClient.Timeout = TimeSpan.FromSeconds(timeOut);
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, requestUrl)
        {
            Content = new StringContent(AccelTools.EncryptParamsForString(reqParams), Encoding.UTF8),
        };
        httpRequest.Headers.Add("xxcdn", "abc");
        if (AccelTools.IsIp(requestUrl))
        {
            // When the URL names an IP address, the Host header carries a name from
            // AccelTools.RandomHost instead.
            httpRequest.Headers.Host = AccelTools.RandomHost();
        }

        var httpResponse = httpClient.Send(httpRequest);
        // A non-2xx status throws here, and HostAsyncRequest treats that like an unreachable URL.
        httpResponse.EnsureSuccessStatusCode();
        return httpResponse.Content.ReadAsStringAsync().Result;
    }

    private string[] GetRequestUrls()
    {
        try
        {
            var jData = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig())).Value<JObject>(mKey);
            var url = jData?.Value<string>("url");
            if (string.IsNullOrEmpty(url))
            {
                return Array.Empty<string>();
            }
            if (jData.ContainsKey("timeout"))
            {
                timeOut = jData.Value<int>("timeout");
            }
            return url.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch (Exception)
        {
            // An unreadable config counts as having no URLs, which HostAsyncRequest reports as a
            // missing address.
            return Array.Empty<string>();
        }
    }
}

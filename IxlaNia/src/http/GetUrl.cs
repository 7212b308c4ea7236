/*
 * Fetches a configuration object and reports it through the callback under the key in mKey.
 * HostAsyncRequest first walks the TXT-record hostnames in order, and each lookup yields addresses
 * that BeginRequest tries one after another before moving to the next hostname. Once every
 * hostname is used up, UrlAsyncRequest tries the URL list from local config or the built-in
 * defaults, and reports failure after the last one. The request body is serialized once in the
 * constructor and reused for every attempt. A "host" value in a successful reply is stored in
 * AccelTools.HostStr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using DnsClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaNia.http;

public class GetUrl
{
    private string mKey;
    private string mBrand;
    private string mChannel;
    private string mVersion;

    private ICallBack callBack;

    /// <summary>
    /// GetRequestInfo falls back to these when the local config is empty, cannot be parsed, or has
    /// no entry under mKey.
    /// </summary>
    private string[] DefaultUrls = {
        "https://bootstrap-a.example/app/api_url_list.php",
        "https://bootstrap-b.example:9997/app/api_url_list.php",
        "https://bootstrap-c.example/app/api_url_list.php",
        "https://bootstrap-d.example/app/api_url_list.php"
    };

    /// <summary>
    /// Per-request timeout in seconds, which GetRequestInfo may overwrite from config; a configured
    /// value only affects requests sent after that read.
    /// </summary>
    private int timeOut = 5;

    private string reqParams = "";

    /// <summary>
    /// Hostnames whose TXT records list server addresses; these are queried in this order before
    /// any URL from the list is tried.
    /// </summary>
    private string[] HostArr = {
        "txt-a.example",
        "txt-b.example",
        "txt-c.example",
        "txt-d.example"
    };

    /// <summary>
    /// The body is fixed here, so a token that BaseParams would pick up after construction is not
    /// included in any request from this instance.
    /// </summary>
    public GetUrl(string brand, string channel, string version, ICallBack callback)
    {
        this.mKey = "geturl";
        this.mBrand = brand;
        this.mChannel = channel;
        this.mVersion = version;
        this.callBack = callback;

        var d = BaseParams();
        d.Add("brand_id", mBrand);
        d.Add("channel", mChannel);
        d.Add("version", mVersion);
        this.reqParams = JsonConvert.SerializeObject(d);
    }

    /// <summary>
    /// Each exhausted hostname advances the index by one; with four hostnames, index 4 hands over
    /// to the URL-list phase at its first entry.
    /// </summary>
    public void HostAsyncRequest(int hostIndex = 0)
    {
        if (hostIndex >= HostArr.Length)
        {
            UrlAsyncRequest(0);
            return;
        }

        var hostStr = HostArr[hostIndex];
        // An empty list means the lookup failed, returned nothing, or held only filtered strings,
        // so the next hostname is tried.
        var hostList = GetHostList(hostStr);
        if (hostList.Count == 0)
        {
            HostAsyncRequest(hostIndex + 1);
            return;
        }

        var ipPath = "/app/api_url_list.php";
        List<string> ipArr = new();
        for (int i = 0; i < hostList.Count; i++)
        {
            var ipHost = hostList[i];
            ipArr.Add(ipHost + ipPath);
        }

        BeginRequest(ipArr, hostIndex, 0);
    }

    /// <summary>
    /// Any exception (network, timeout, non-2xx status, decrypt or parse error) moves on to
    /// urlArr[reqIndex + 1]. A reply that decodes with a nonzero code ends the whole chain with
    /// Failure, and no further address is tried.
    /// </summary>
    private void BeginRequest(List<string> urlArr, int hostIndex, int reqIndex)
    {
        if (urlArr.Count == 0 || urlArr.Count <= reqIndex)
        {
            HostAsyncRequest(hostIndex + 1);
            return;
        }

        // Proxy use is switched off, so every attempt goes directly to the address.
        var handler = new HttpClientHandler()
        {
            UseProxy = false
        };

        var requestUrl = urlArr[reqIndex];
        var httpClient = new HttpClient(handler);
        httpClient.Timeout = TimeSpan.FromSeconds(timeOut);


        try
        {
            var content = new StringContent(AccelTools.EncryptParamsForString(reqParams), Encoding.UTF8);
            var httpRequest = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(requestUrl),
                Content = content,
            };
            httpRequest.Headers.Add("xxcdn", "abc");
            // When the URL holds an IP address, the Host header is replaced with a value from
            // AccelTools.RandomHost.
            if (AccelTools.IsIp(requestUrl))
            {
                httpRequest.Headers.Host = AccelTools.RandomHost();
            }

            // Send is synchronous, so the caller's thread blocks for up to timeOut seconds per
            // attempt.
            var httpResponse = httpClient.Send(httpRequest);
            httpResponse.EnsureSuccessStatusCode();
            var responsePayload = httpResponse.Content.ReadAsStringAsync().Result;

            var resultText = AccelTools.DecryptResult(responsePayload);
            var resultDic = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(resultText);
            // Code 0 is success: the data object is passed on as JSON text, or an empty string
            // when the reply has none.
            if (Convert.ToInt32(resultDic["code"]) == 0)
            {
                if (resultDic.ContainsKey("data"))
                {
                    var data = (JObject)resultDic["data"];
                    if (data.ContainsKey("host"))
                    {
                        AccelTools.HostStr = data.Value<string>("host");
                    }

                    this.callBack.Success(this.mKey, Convert.ToString(resultDic["data"]));
                }
                else
                {
                    this.callBack.Success(this.mKey, "");
                }
            }
            else
            {
                var errorMsg = Convert.ToString(resultDic["message"]);
                this.callBack.Failure(this.mKey, errorMsg);
            }
        }
        catch (Exception ex)
        {
            // Retries recurse, so each failed address adds one stack frame, and this client is
            // only disposed after the deeper attempts return.
            BeginRequest(urlArr, hostIndex, reqIndex + 1);
        }
        finally
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// Fallback phase, reached only after every TXT hostname has failed. An empty list and an
    /// exhausted list produce two different failure messages.
    /// </summary>
    private void UrlAsyncRequest(int reqIndex)
    {
        // The list is reread from config on every attempt, so timeOut can be reset before each
        // request.
        var urlArr = GetRequestInfo();
        if (urlArr.Length == 0)
        {
            callBack.Failure(mKey, "请求地址不存在");
            return;
        }

        else if (reqIndex >= urlArr.Length)
        {
            callBack.Failure(mKey, "请求地址无法访问");
            return;
        }

        var handler = new HttpClientHandler()
        {
            UseProxy = false
        };

        var httpClient = new HttpClient(handler);
        httpClient.Timeout = TimeSpan.FromSeconds(timeOut);


        try
        {
            var requestUrl = urlArr[reqIndex];

            // Unlike the DNS phase, the body comes from EncryptParams as bytes and is decoded back
            // to a UTF-8 string.
            var body = AccelTools.EncryptParams(this.reqParams);

            var content = new StringContent(Encoding.UTF8.GetString(body), Encoding.UTF8);
            var httpRequest = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(requestUrl),
                Content = content,
            };

            httpRequest.Headers.Add("xxcdn", "abc");
            if (AccelTools.IsIp(requestUrl))
            {
                httpRequest.Headers.Host = AccelTools.RandomHost();
            }

            var httpResponse = httpClient.Send(httpRequest);
            httpResponse.EnsureSuccessStatusCode();
            var responsePayload = httpResponse.Content.ReadAsStringAsync().Result;

            var resultText = AccelTools.DecryptResult(responsePayload);
            var resultDic = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(resultText);
            if (Convert.ToInt32(resultDic["code"]) == 0)
            {
                if (resultDic.ContainsKey("data"))
                {
                    var data = (JObject)resultDic["data"];
                    if (data.ContainsKey("host"))
                    {
                        AccelTools.HostStr = data.Value<string>("host");
                    }

                    this.callBack.Success(this.mKey, Convert.ToString(resultDic["data"]));
                }
                else
                {
                    this.callBack.Success(this.mKey, "");
                }
            }
            else
            {
                var errorMsg = Convert.ToString(resultDic["message"]);
                this.callBack.Failure(this.mKey, errorMsg);
            }
        }
        catch (Exception ex)
        {
            UrlAsyncRequest(reqIndex + 1);
        }
        finally
        {
            httpClient.Dispose();
        }
    }


    /// <summary>
    /// Expects the decrypted config to hold an object under mKey, e.g. {"geturl": {"url": "u1,u2",
    /// "timeout": 8}}, which yields two URLs and an 8-second timeout. A missing "url" throws on
    /// Split and falls back to the defaults.
    /// </summary>
    public string[] GetRequestInfo()
    {
        string[] urlArr;
        try
        {
            var localConfig = AccelConfig.ReadConfig();
            if (string.IsNullOrEmpty(localConfig))
            {
                urlArr = DefaultUrls;
            }
            else
            {
                var jObject = JObject.Parse(AccelTools.DecryptResult(localConfig));
                var jData = jObject.Value<JObject>(this.mKey);
                if (jData != null)
                {
                    urlArr = jData.Value<string>("url").Split(',');
                    if (jData.ContainsKey("timeout"))
                    {
                        this.timeOut = jData.Value<int>("timeout");
                    }
                }
                else
                {
                    urlArr = DefaultUrls;
                }
            }
        }
        catch (Exception e)
        {
            urlArr = DefaultUrls;
        }

        return urlArr;
    }


    /// <summary>
    /// Runs one TXT query with no cache and no retries, waiting at most 3 seconds. Any error,
    /// including a malformed DNS setting, is swallowed and returns an empty list.
    /// </summary>
    private List<string> GetHostList(string domain)
    {
        var hostArr = new List<string>();

        try
        {
            var lookupOptions = new LookupClientOptions(GetDnsServers());
            lookupOptions.Timeout = TimeSpan.FromSeconds(3);
            lookupOptions.Retries = 0;
            lookupOptions.UseCache = false;
            lookupOptions.ThrowDnsErrors = true;

            IDnsQueryResponse response = new LookupClient(lookupOptions).Query(domain, QueryType.TXT);

            var txtArr = new List<string>();
            var info = response.Answers.TxtRecords();
            foreach (var answerInfo in info)
            {
                foreach (var txtInfo in answerInfo.Text)
                {
                    txtArr.Add(txtInfo);
                }
            }

            for (int i = 0; i < txtArr.Count; i++)
            {
                var ips = txtArr[i];
                // A TXT string that contains either of these addresses is dropped entirely, even
                // if it lists other entries too.
                if (ips.Contains("127.0.0.1") || ips.Contains("0.0.0.0"))
                {
                    continue;
                }

                // Entries are split on commas but not trimmed, so spaces after a comma stay in the
                // resulting URL.
                hostArr.AddRange(ips.Split(","));
            }
        }
        catch (Exception ex)
        {
        }

        return hostArr;
    }


    /// <summary>
    /// The DNS servers of the "dns" setting: addr[:port], comma-separated, port 53 by default.
    /// </summary>
    private static IPEndPoint[] GetDnsServers()
    {
        var servers = AppConfigHelper.GetVal("dns", "114.114.114.114,1.1.1.1");
        return servers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => IPEndPoint.Parse(s))
            .Select(ep => ep.Port == 0 ? new IPEndPoint(ep.Address, 53) : ep)
            .ToArray();
    }

    /// <summary>
    /// Shared by every request body: the token is empty when AccelTools.User is null. The device
    /// entry comes from the "computername" environment variable and may be null where that variable
    /// is not set.
    /// </summary>
    public static Dictionary<string, dynamic> BaseParams()
    {
        var token = "";
        if (AccelTools.User != null)
        {
            token = AccelTools.User.Value<string>("token");
        }

        var infoCompUuid = DeviceInfo.GetComputerUUID();
        return new Dictionary<string, dynamic>()
        {
            { "type", "1" },
            { "macid", infoCompUuid },
            { "sys_version", System.Environment.OSVersion.VersionString },
            { "device", System.Environment.GetEnvironmentVariable("computername") },
            { "token", token },
            { "pay", "1" },
        };
    }
}

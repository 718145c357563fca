// Stand-in for the shop's servers, which these machines cannot reach: an HTTP proxy on a loopback
// port that terminates TLS for the shop's hosts with the certificate that setup.sh makes, and
// answers from items.json beside it: the item pages (item.taobao.com, detail.tmall.com), a sign-in
// page (login.taobao.com) that issues the _m_h5_tk token cookie, and the mtop APIs getdetail/6.0,
// getdesc/7.0 and pcdetail/1.0 (h5api.m.taobao.com) as JSONP, after checking the token and the sign.
// Other hosts are not served.
// Usage: Taobao.exe <port> <certificate.pfx>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

internal static class Shop
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private static readonly HashSet<string> tokens = new HashSet<string>();
    private static Dictionary<string, object> items;
    private static X509Certificate2 certificate;

    private static void Main(string[] args)
    {
        certificate = new X509Certificate2(args[1], "");
        items = (Dictionary<string, object>)Json.DeserializeObject(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "items.json")));
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine(Json.Serialize(new { @event = "listening", port = int.Parse(args[0]) }));
        while (true)
        {
            var client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
    }

    private static bool ShopHost(string host)
    {
        return host.EndsWith(".taobao.com") || host.EndsWith(".tmall.com");
    }

    private static void Serve(TcpClient client)
    {
        using (client)
            try
            {
                Stream stream = client.GetStream();
                var request = Read(stream);
                if (request == null) return;
                var target = request[0].Split(' ');
                string host;
                if (target[0] == "CONNECT")
                {
                    host = target[1].Split(':')[0];
                    if (!ShopHost(host)) { Write(stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"); return; }
                    Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    stream = tls;
                    request = Read(stream);
                }
                else host = Uri.TryCreate(target[1], UriKind.Absolute, out var plain) ? plain.Host : "";
                for (; request != null; request = Read(stream))
                    Answer(stream, host, request);
            }
            catch (Exception) { }
    }

    // The request line and the headers, up to the blank line; null at the end of the stream.
    private static List<string> Read(Stream stream)
    {
        var text = new StringBuilder();
        while (text.Length < 4 || text.ToString(text.Length - 4, 4) != "\r\n\r\n")
        {
            int next = stream.ReadByte();
            if (next < 0) return null;
            text.Append((char)next);
        }
        return text.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static string Header(List<string> request, string name)
    {
        var line = request.Skip(1).FirstOrDefault(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase));
        return line == null ? null : line.Substring(name.Length + 1).Trim();
    }

    private static void Write(Stream stream, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    private static void Answer(Stream stream, string host, List<string> request)
    {
        var path = request[0].Split(' ')[1];
        var url = new Uri(path.StartsWith("/") ? "https://" + host + path : path);
        var query = HttpUtility.ParseQueryString(url.Query);
        var cookie = (Header(request, "Cookie") ?? "").Split(';').Select(c => c.Trim())
            .Where(c => c.StartsWith("_m_h5_tk=")).Select(c => c.Substring(9)).FirstOrDefault();
        string status = "200 OK", type = "text/html; charset=utf-8", headers = "", body;
        Dictionary<string, object> item = Item(query["id"]);
        // Any request to the sign-in host gets a fresh token cookie at once, with no account or
        // password asked for, unlike the real sign-in page.
        if (url.Host == "login.taobao.com")
        {
            var token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            headers = "Set-Cookie: _m_h5_tk=" + token + "_" + DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds()
                + "; Domain=.taobao.com; Path=/; Secure; SameSite=None\r\n";
            body = "<title>登录</title><p>已登录</p>";
        }
        else if (url.AbsolutePath == "/item.htm" && item != null && (string)item["host"] == url.Host)
            body = "<title>" + item["title"] + "</title><h1>" + item["title"] + "</h1><script>window.g_config = "
                + Json.Serialize(new { item = Basic(query["id"], item, true) }) + ";</script>";
        else if (url.Host == "h5api.m.taobao.com" && url.AbsolutePath.StartsWith("/h5/"))
        {
            type = "application/javascript; charset=utf-8";
            var origin = Header(request, "Origin");
            if (origin != null) headers = "Access-Control-Allow-Origin: " + origin + "\r\nAccess-Control-Allow-Credentials: true\r\n";
            body = query["callback"] + "(" + Json.Serialize(Mtop(url.AbsolutePath, query, cookie)) + ")";
        }
        else
        {
            status = "404 Not Found";
            body = "not found";
        }
        Write(stream, "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body)
            + "\r\n" + headers + "\r\n" + body);
    }

    private static Dictionary<string, object> Item(string id)
    {
        object item;
        return id != null && items.TryGetValue(id, out item) ? item as Dictionary<string, object> : null;
    }

    // One mtop call: token, sign and API checked in that order; ret says which failed.
    private static object Mtop(string path, NameValueCollection query, string cookie)
    {
        var token = (cookie ?? "").Split('_')[0];
        string sign;
        using (var md5 = MD5.Create())
            sign = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(token + "&" + query["t"] + "&" + query["appKey"] + "&" + query["data"]))
                .Select(b => b.ToString("x2")));
        var api = query["api"] + "/" + query["v"];
        Dictionary<string, object> data = null, input = null, item = null;
        try { input = Json.Deserialize<Dictionary<string, object>>(query["data"] ?? ""); } catch (Exception) { }
        if (input != null && input.ContainsKey("id")) item = Item(Convert.ToString(input["id"]));
        string ret;
        bool issued;
        lock (tokens) issued = tokens.Contains(token);
        // Only three API names with their versions are served here; every other API the real
        // gateway offers ends in the not-found result.
        if (token == "") ret = "FAIL_SYS_TOKEN_EMPTY::令牌为空";
        else if (!issued) ret = "FAIL_SYS_TOKEN_ILLEGAL::非法令牌";
        else if (sign != query["sign"]) ret = "FAIL_SYS_ILLEGAL_SIGN::非法签名";
        else if (path != "/h5/" + api + "/" || !new[] { "mtop.taobao.detail.getdetail/6.0", "mtop.taobao.detail.getdesc/7.0", "mtop.taobao.pcdetail.data.get/1.0" }.Contains(api))
            ret = "FAIL_SYS_API_NOT_FOUNDED::API不存在";
        else if (item == null) ret = "FAIL_BIZ_ITEM_NOT_FOUND::商品不存在";
        else
        {
            ret = "SUCCESS::调用成功";
            var id = Convert.ToString(input["id"]);
            if (api == "mtop.taobao.detail.getdesc/7.0")
            {
                var components = new Dictionary<string, object>();
                var pictures = (object[])item["details"];
                for (int i = 0; i < pictures.Length; i++)
                    components["detail_pic_" + (i + 1)] = new { model = new { picUrl = pictures[i] } };
                components["desc_richtext_pc"] = new { model = new { text = item["richtext"] } };
                data = new Dictionary<string, object> { { "components", new { componentData = components } } };
            }
            else
            {
                var skus = (object[])item["skus"];
                data = new Dictionary<string, object>
                {
                    { "item", Basic(id, item, api.EndsWith("getdetail/6.0")) },
                    { "props", new { groupProps = new[] { new Dictionary<string, object> { { "基本信息", item["attributes"] } } } } },
                    { "skuBase", new { props = item["props"], skus = skus.Cast<Dictionary<string, object>>().Select(s => new { skuId = s["skuId"], propPath = s["propPath"] }) } },
                    { "skuCore", new { sku2info = skus.Cast<Dictionary<string, object>>().ToDictionary(s => (string)s["skuId"], s => (object)new { price = new { priceText = s["price"] } }) } }
                };
                if (api.StartsWith("mtop.taobao.pcdetail")) data["video"] = new { videoDetail = new { url = item["video"] } };
            }
        }
        return new { api = query["api"], v = query["v"], ret = new[] { ret }, data = data ?? new Dictionary<string, object>() };
    }

    // The item as the page and the detail APIs carry it; its category under the record's own field.
    private static Dictionary<string, object> Basic(string id, Dictionary<string, object> item, bool category)
    {
        var basic = new Dictionary<string, object> { { "itemId", id }, { "title", item["title"] }, { "images", item["images"] } };
        foreach (var field in new[] { "categoryId", "cid" })
            if (category && item.ContainsKey(field)) basic[field] = item[field];
        return basic;
    }
}

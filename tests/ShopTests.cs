/*
 * Starts the shop stub as an HTTPS-capable proxy on a random port, then runs WebViewHost with both
 * proxy variables pointing at it and certificate errors ignored. Each test drives the "shop" pipe
 * in one order: set a target item, open its page, then send queries. It checks the evidence events
 * and status lines in the order they are taken. Commands without an id are not answered with a
 * result line, so the tests wait on events instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// WebViewHost's category and media jobs against the shop's stand-in (stubs/Taobao, after its setup.sh).
public class ShopTests
{
    /// <summary>
    /// Item page prefix; the item id is appended.
    /// </summary>
    const string Item = "https://item.taobao.com/item.htm?id=";

    static Program Shop(out string[] environment)
    {
        var port = new Random().Next(20000, 60000);
        var shop = new Program("stubs/Taobao", port + " \"" + Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../stubs/Taobao/certificate.pfx")) + "\"");
        // Waiting for "listening" ensures the proxy accepts connections before the host's first
        // request.
        shop.Event("listening");
        var proxy = "http://127.0.0.1:" + port;
        // Both schemes go through the stub. Certificate errors are ignored because the stub serves
        // its own certificate.
        environment = new[] { "http_proxy=" + proxy, "https_proxy=" + proxy, "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS=--ignore-certificate-errors" };
        return shop;
    }

    static void Open(Program program, string url)
    {
        program.Command("shop", new { op = "navigate", url });
        // Each navigation must finish with a successful load, and this takes that "loaded" line.
        Assert.Equal(true, program.Event("loaded")["success"]);
    }

    static Dictionary<string, object> Value(Dictionary<string, object> line)
    {
        return (Dictionary<string, object>)line["value"];
    }

    static Dictionary<string, object> Status(Program program, string text)
    {
        // Status lines are matched by a substring of their first value.
        return program.Wait(e => (string)e["event"] == "category_status" && ((string)e["value"]).Contains(text));
    }

    [Fact]
    public void SignedInPagesAndQueriesGiveEvidence()
    {
        string[] environment;
        using (var shop = Shop(out environment))
        using (var program = Program.WebViewHost("shop", environment))
        {
            program.Event("ready");
            Open(program, "https://login.taobao.com/");
            // The target is set before the item page opens, so that page's load produces category
            // evidence for item 600001.
            program.Command("shop", new { op = "category_target", item_id = "600001" });
            Open(program, Item + "600001");
            var page = Value(program.Event("category_evidence"));
            Assert.Equal("50000671", page["category_id"]);
            Assert.Equal("document.JSON.item.categoryId", page["field"]);
            // source_path carries no query string, so the id is appended to compare it with the
            // full item URL.
            Assert.Equal(Item + "600001", page["source_path"] + "?id=600001");

            // The evidence comes as an event rather than as result 1.
            program.Command("shop", new { id = 1, op = "category_query" });
            var detail = Value(program.Event("category_evidence"));
            Assert.Equal("https://h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/", detail["source_path"]);
            Assert.Equal("data.item.categoryId", detail["field"]);
            // Prices are compared as the strings received: "59.00" keeps its trailing zero and
            // "65.5" has none.
            Assert.Equal(new[] { "白色 / S:59.00", "黑色 / M:65.5" },
                ((object[])detail["skus"]).Cast<Dictionary<string, object>>().Select(s => s["spec"] + ":" + s["price"]));

            program.Command("shop", new { id = 2, op = "description_query" });
            Assert.Equal(new[] { "d1", "d2", "d3" }.Select(d => "https://img.alicdn.com/imgextra/" + d + ".jpg"),
                ((object[])Value(program.Event("media_evidence"))["detail_images"]).Cast<string>());

            program.Command("shop", new { id = 3, op = "video_query" });
            var video = Value(program.Event("media_evidence"));
            Assert.Equal("pcdetail/1.0", video["source"]);
            Assert.Contains("https://cloud.video.taobao.com/play/u/1/p/1/e/6/t/1/600001.mp4", ((object[])video["videos"]).Cast<string>());
            Assert.Equal("品牌=棉语 材质=棉100% 尺码=S、M、L", string.Join(" ",
                ((object[])video["attributes"]).Cast<Dictionary<string, object>>().Select(a => a["name"] + "=" + a["value"])));
            // The video query returns both SKUs again, alongside media and attributes.
            Assert.Equal(2, ((object[])video["skus"]).Length);

            // Changing the target to another item on another host must still find its category.
            program.Command("shop", new { op = "category_target", item_id = "600003" });
            Open(program, "https://detail.tmall.com/item.htm?id=600003");
            Assert.Equal("50005050", Value(program.Event("category_evidence"))["category_id"]);
            program.Command("shop", new { op = "category_target", item_id = "600002" });
            // Item 600002 exposes its category under a different field name.
            Open(program, Item + "600002");
            Assert.Equal("document.JSON.item.cid", Value(program.Event("category_evidence"))["field"]);
        }
    }

    [Fact]
    public void QueriesOffTargetOrWithoutAnIssuedTokenAreRefused()
    {
        string[] environment;
        using (var shop = Shop(out environment))
        using (var program = Program.WebViewHost("shop", environment))
        {
            program.Event("ready");
            program.Command("shop", new { op = "category_target", item_id = "600001" });
            // No item page is open yet, so the query is refused in its result's error.
            program.Command("shop", new { id = 1, op = "category_query" });
            Assert.Contains("请先打开目标商品详情页", (string)program.Result(1)["error"]);

            Open(program, Item + "600001");
            program.Command("shop", new { id = 2, op = "category_query" });
            // Opening the page alone provides no login token, so the query only reports a status.
            Status(program, "缺少详情接口登录令牌");

            program.Command("shop", new { id = 3, op = "eval", script = "document.cookie = '_m_h5_tk=forged_1; domain=.taobao.com; path=/; secure; samesite=none'" });
            // Waiting for result 3 makes sure the forged cookie is set before the next query.
            program.Result(3);
            program.Command("shop", new { id = 4, op = "category_query" });
            // The stub's rejection code is carried in the status line's third value, and in the
            // second value for description queries.
            Assert.Contains("return_code=FAIL_SYS_TOKEN_ILLEGAL", (string)Status(program, "未发现与当前商品匹配")["value3"]);
            program.Command("shop", new { id = 5, op = "description_query" });
            Assert.Contains("return_code=FAIL_SYS_TOKEN_ILLEGAL", (string)Status(program, "未返回有效图片数据")["value2"]);
        }
    }
}

/*
 * Checks the static CategoryEvidence helpers that pull product evidence out of detail, description
 * and video responses and out of page HTML. Each test feeds literal JSON, JSONP or HTML and checks
 * the dictionaries and lists that come back. The checks cover the item id match, category-field
 * agreement, URL host and scheme filtering, price filtering and the size and depth caps. Parse,
 * Description and Video give null, rather than a partial result, when the item or category cannot
 * be confirmed. Structure and DocumentStructure give one-line summaries of shape and never copy
 * values such as script bodies.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class CategoryEvidenceTests
{
    /// <summary>
    /// Turns each row into its values for the given keys joined by commas, with rows joined by " |
    /// ". For example, two attribute rows give "品牌,A | 材质,棉、5". A missing key throws from the
    /// dictionary indexer, so every expected string also checks that each key is present.
    /// </summary>
    static string Pairs(IEnumerable<Dictionary<string, string>> list, params string[] keys)
    {
        return string.Join(" | ", list.Select(d => string.Join(",", keys.Select(k => d[k]))));
    }

    [Fact]
    public void ItemIdsAndDetailHosts()
    {
        // The id comes only from a query parameter named exactly id on an absolute URL. The host
        // must be one of the listed detail hosts, and on h5.m.taobao.com the path must be the
        // detail page. A lookalike host with a suffix, an xid parameter, a value that is not all
        // digits and a relative URL all give "".
        Assert.Equal("123", CategoryEvidence.ItemId("https://item.taobao.com/item.htm?spm=a&id=123"));
        Assert.Equal("7", CategoryEvidence.ItemId("https://detail.tmall.com/item.htm?id=7"));
        Assert.Equal("5", CategoryEvidence.ItemId("https://h5.m.taobao.com/awp/core/detail.htm?id=5"));
        Assert.Equal("", CategoryEvidence.ItemId("https://h5.m.taobao.com/other.htm?id=5"));
        Assert.Equal("", CategoryEvidence.ItemId("https://item.taobao.com.evil.com/item.htm?id=5"));
        Assert.Equal("", CategoryEvidence.ItemId("https://item.taobao.com/item.htm?xid=5"));
        Assert.Equal("", CategoryEvidence.ItemId("https://item.taobao.com/item.htm?id=5a"));
        Assert.Equal("", CategoryEvidence.ItemId("item.htm?id=5"));

        // Accepted only over https, on taobao.com or tmall.com or a subdomain with a dot boundary
        // (xtaobao.com fails), with a path under /h5/mtop. that names detail in any letter case.
        Assert.True(CategoryEvidence.DetailResponse("https://h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/?x=1"));
        Assert.True(CategoryEvidence.DetailResponse("https://tmall.com/h5/mtop.DETAIL.x/1.0/"));
        Assert.False(CategoryEvidence.DetailResponse("http://h5api.m.taobao.com/h5/mtop.taobao.detail.getdetail/6.0/"));
        Assert.False(CategoryEvidence.DetailResponse("https://xtaobao.com/h5/mtop.taobao.detail.getdetail/6.0/"));
        Assert.False(CategoryEvidence.DetailResponse("https://h5api.m.taobao.com/h5/mtop.taobao.cart.get/1.0/"));
        Assert.False(CategoryEvidence.DetailResponse("https://h5api.m.taobao.com/api/detail/1.0/"));
    }

    [Fact]
    public void ParseChecksItemAndCategoryAndNamesTheField()
    {
        // The JSONP wrapper is stripped. categoryId (a string) and cid (a number) agree on 50012,
        // so the value is accepted and the field reported is categoryId.
        var byCategory = CategoryEvidence.Parse("""
            mtopjsonp17({"data":{"item":{"itemId":"42","categoryId":"50012","cid":50012,"title":"T","rootCategoryId":"1","categoryName":"鞋"}}});
            """, "42");
        Assert.Equal("50012", byCategory["category_id"]);
        Assert.Equal("data.item.categoryId", byCategory["field"]);
        Assert.Equal("T", byCategory["title"]);
        Assert.Equal("1", byCategory["root_category_id"]);
        Assert.Equal("鞋", byCategory["category_name"]);

        // A numeric itemId 42 matches the expected "42". With only cid present, the field reported
        // is data.item.cid.
        var byCid = CategoryEvidence.Parse("""{"data":{"item":{"itemId":42,"cid":"77"}}}""", "42");
        Assert.Equal("77", byCid["category_id"]);
        Assert.Equal("data.item.cid", byCid["field"]);

        // Null when categoryId and cid disagree, when the category has a leading zero or is zero
        // or is missing, when the item id differs or is empty, and when the text is not JSON or is
        // malformed.
        Assert.Null(CategoryEvidence.Parse("""{"data":{"item":{"itemId":"42","categoryId":"1","cid":"2"}}}""", "42"));
        Assert.Null(CategoryEvidence.Parse("""{"data":{"item":{"itemId":"42","categoryId":"012"}}}""", "42"));
        Assert.Null(CategoryEvidence.Parse("""{"data":{"item":{"itemId":"42","categoryId":"0"}}}""", "42"));
        Assert.Null(CategoryEvidence.Parse("""{"data":{"item":{"itemId":"42"}}}""", "42"));
        Assert.Null(CategoryEvidence.Parse("""{"data":{"item":{"itemId":"43","categoryId":"1"}}}""", "42"));
        Assert.Null(CategoryEvidence.Parse("""{"data":{"item":{"itemId":"","categoryId":"1"}}}""", ""));
        Assert.Null(CategoryEvidence.Parse("<html>{}</html>", "42"));
        Assert.Null(CategoryEvidence.Parse("cb({broken)", "42"));
        // The title alone is 2,097,152 characters, so the payload is longer than the 2,097,153
        // that Structure reports as too large below, and Parse gives null for it.
        var large = """{"data":{"item":{"itemId":"42","categoryId":"1","title":"#"}}}""".Replace("#", new string('x', 2097152));
        Assert.Null(CategoryEvidence.Parse(large, "42"));
    }

    [Fact]
    public void AttributesKeepFirstNamesAndScalarParts()
    {
        // Names are trimmed, and only the first row for a name is kept, so brand B is dropped.
        // Array values keep their scalar parts joined by "、" and drop objects. A blank value is
        // dropped, a number is kept as 1.5, and the non-object group entry "skip" is ignored.
        var item = CategoryEvidence.Parse("""
            {"data":{"item":{"itemId":"1","categoryId":"2"},"props":{"groupProps":[{"基本信息":[
              {" 品牌 ":"A"},{"材质":["棉",5,{"x":1}]},{"品牌":"B"},{"颜色":" "},{"重量":1.5}]},"skip"]}}}
            """, "1");
        Assert.Equal("品牌,A | 材质,棉、5 | 重量,1.5",
            Pairs((List<Dictionary<string, string>>)item["attributes"], "name", "value"));
    }

    [Fact]
    public void SkuPricesResolveSpecsAndSkipBadPrices()
    {
        // Traced: a maps 1:10;2:20 to "红 / L" and takes the image of its first matching value.
        // Only b, whose path has one pair, gets a property_value_id. b's image on evil.com becomes
        // "". c is dropped for an empty spec name, d for a zero price, e for three decimals, f for
        // a range, g for an unknown value id and h for an empty path.
        var data = """
            {"skuBase":{"props":[
               {"pid":"1","values":[{"vid":"10","name":"红","image":"//img.alicdn.com/red.jpg"},{"vid":"11","name":"蓝","image":"https://evil.com/b.jpg"},{"vid":"12","name":""}]},
               {"pid":"2","values":[{"vid":"20","name":"L","image":"//img.alicdn.com/l.jpg"}]}],
             "skus":[{"skuId":"a","propPath":"1:10;2:20"},{"skuId":"b","propPath":"1:11"},{"skuId":"c","propPath":"1:12"},
                     {"skuId":"d","propPath":"1:10"},{"skuId":"e","propPath":"1:10"},{"skuId":"f","propPath":"1:10"},
                     {"skuId":"g","propPath":"1:99"},{"skuId":"h","propPath":""}]},
             CORE}
            """;
        var core = """
            "skuCore":{"sku2info":{"a":{"price":{"priceText":"12.5"}},"b":{"price":{"priceText":"9"}},"c":{"price":{"priceText":"9"}},
              "d":{"price":{"priceText":"0.00"}},"e":{"price":{"priceText":"12.345"}},"f":{"price":{"priceText":"10-20"}},
              "g":{"price":{"priceText":"3"}},"h":{"price":{"priceText":"3"}}}}
            """;
        // Trim().Substring(1) removes the opening brace of data, so skuBase and skuCore become
        // siblings of item inside the data object, and the added brace closes the root.
        var direct = CategoryEvidence.Parse("""{"data":{"item":{"itemId":"1","cid":"2"},""" + data.Replace("CORE", core).Trim().Substring(1) + "}", "1");
        var skus = (List<Dictionary<string, string>>)direct["skus"];
        Assert.Equal("a,红 / L,12.5,https://img.alicdn.com/red.jpg, | b,蓝,9,,11",
            Pairs(skus, "sku_id", "spec", "price", "image", "property_value_id"));
        // The first SKU's reference_price here is its own price, 12.5.
        Assert.Equal("12.5", skus[0]["reference_price"]);

        // Without a top-level skuCore, the first apiStack entry whose JSON value carries one is used.
        var stacked = data.Replace("CORE", "\"apiStack\":[{\"value\":\"not json\"},{\"value\":\"{}\"},{\"value\":"
            + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("{" + core + "}") + "}]");
        // SkuPrices is called directly on the decoded object. The apiStack entry that is not JSON
        // and the entry without skuCore are skipped, and the third entry, a JSON string, supplies
        // the prices, which are filtered the same way as above.
        var viaStack = CategoryEvidence.SkuPrices((Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(stacked));
        Assert.Equal("a | b", Pairs(viaStack, "sku_id"));
        // With CORE replaced by an unrelated key there is neither skuCore nor apiStack, so no
        // prices are found and the list is empty.
        Assert.Empty(CategoryEvidence.SkuPrices((Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(data.Replace(",\n CORE", "").Replace("CORE", "\"x\":1"))));
    }

    [Fact]
    public void MediaKeepsOnlyHttpsUrlsOnShopHosts()
    {
        // Of the images, the protocol-relative one is rewritten to https. The http one, the one
        // with user info and the lookalike host are dropped. Videos keep only the allowed host. A
        // video id comes from id before videoId (77, not "x"), and a numeric videoId becomes "78".
        // The market.m.taobao.com descUrl gives an empty desc_url.
        var item = CategoryEvidence.Parse("""
            {"data":{"item":{"itemId":"1","cid":"2","descUrl":"//market.m.taobao.com/d",
              "images":["//img.alicdn.com/a.jpg","http://img.alicdn.com/b.jpg","https://u:p@img.alicdn.com/c.jpg",
                        "https://alicdn.com.evil.com/d.jpg","https://gw.taobaocdn.com/e.jpg","https://cloud.video.taobao.com/f.jpg"],
              "videos":[{"url":"https://cloud.video.taobao.com/v.mp4","id":"77","videoId":"x"},{"url":"https://evil.com/v.mp4","videoId":78}],
              "videoCount":2}}}
            """, "1");
        var media = (Dictionary<string, object>)item["media"];
        Assert.Equal(new[] { "https://img.alicdn.com/a.jpg", "https://gw.taobaocdn.com/e.jpg", "https://cloud.video.taobao.com/f.jpg" }, (List<string>)media["images"]);
        Assert.Equal(new[] { "https://cloud.video.taobao.com/v.mp4" }, (List<string>)media["videos"]);
        Assert.Equal(new[] { "77", "78" }, (List<string>)media["video_ids"]);
        Assert.Equal(new[] { "videos:Object[]", "videos[]:url,id,videoId", "videos[]:url,videoId", "videoCount:Int32" }, (List<string>)media["video_structure"]);
        Assert.Equal("", media["desc_url"]);
    }

    [Fact]
    public void DescriptionOrdersPicturesAndFallsBackToRichText()
    {
        // The data query parameter decodes to {"id":"42"}. Its id must equal the expected item id
        // (43 gives null), and source is taken from the request path.
        const string request = "https://h5api.m.taobao.com/h5/mtop.taobao.detail.getdesc/7.0/?api=x&data=%7B%22id%22%3A%2242%22%7D";
        var pictures = CategoryEvidence.Description("""
            mtopjsonp17({"data":{"components":{"componentData":{
              "detail_pic_10":{"model":{"picUrl":"//img.alicdn.com/10.jpg"}},
              "detail_pic_2":{"model":{"picUrl":"//img.alicdn.com/2.jpg"}},
              "detail_pic_3":{"model":{"picUrl":"//img.alicdn.com/2.jpg"}},
              "detail_pic_4":{"model":{"picUrl":"https://evil.com/4.jpg"}},
              "desc_richtext_pc":{"model":{"text":"<img src='//img.alicdn.com/r.jpg'>"}},
              "bad key!":{"model":{}}}}}})
            """, request, "42");
        // Pictures are ordered by their numeric suffix, so 2 comes before 10. The duplicate URL
        // under detail_pic_3 and the evil.com one are dropped. The rich-text image r.jpg is absent
        // because pictures were found. component_structure keeps document order and leaves out the
        // key "bad key!".
        Assert.Equal(new[] { "https://img.alicdn.com/2.jpg", "https://img.alicdn.com/10.jpg" }, (List<string>)pictures["detail_images"]);
        Assert.Equal("getdesc/7.0", pictures["source"]);
        Assert.Equal(new[] { "detail_pic_10:model=picUrl", "detail_pic_2:model=picUrl", "detail_pic_3:model=picUrl", "detail_pic_4:model=picUrl", "desc_richtext_pc:model=text" },
            (List<string>)pictures["component_structure"]);

        // With no picture components, images come from rich text. data-src, data-ks-lazyload and
        // uppercase SRC attributes are read, &amp; is decoded, the evil.com image is dropped and
        // the repeated c.jpg appears once.
        var rich = CategoryEvidence.Description("""
            {"data":{"components":{"componentData":{"desc_richtext_pc":{"model":{"text":
              "<img data-src=\"//img.alicdn.com/a.jpg?x=1&amp;y=2\"><img SRC='https://evil.com/b.jpg'><img data-ks-lazyload='https://img.alicdn.com/c.jpg'><img src='//img.alicdn.com/c.jpg'>"}}}}}}
            """, request, "42");
        Assert.Equal(new[] { "https://img.alicdn.com/a.jpg?x=1&y=2", "https://img.alicdn.com/c.jpg" }, (List<string>)rich["detail_images"]);

        // Null when there are no components, when the request URL is relative and when it has no
        // data parameter.
        Assert.Null(CategoryEvidence.Description("""{"data":{"components":{"componentData":{}}}}""", request, "43"));
        Assert.Null(CategoryEvidence.Description("""{"data":{}}""", request, "42"));
        Assert.Null(CategoryEvidence.Description("""{"data":{"components":{"componentData":{}}}}""", "/relative?data=%7B%7D", "42"));
        Assert.Null(CategoryEvidence.Description("""{"data":{"components":{"componentData":{}}}}""", "https://h/?x=1", "42"));
    }

    [Fact]
    public void VideoMergesThePlayableUrl()
    {
        // The item's video URL and the protocol-relative videoDetail URL are merged in that order.
        // Attributes come from groupProps as in Parse, and structure starts with the path summary
        // Structure gives.
        var video = CategoryEvidence.Video("""
            mtopjsonp1({"data":{"item":{"itemId":"42","videos":[{"url":"https://cloud.video.taobao.com/a.mp4"}]},
              "video":{"videoDetail":{"url":"//cloud.video.taobao.com/b.mp4"}},
              "props":{"groupProps":[{"g":[{"品牌":"A"}]}]}}})
            """, "42");
        Assert.Equal(new[] { "https://cloud.video.taobao.com/a.mp4", "https://cloud.video.taobao.com/b.mp4" }, (List<string>)video["videos"]);
        Assert.Equal("pcdetail/1.0", video["source"]);
        Assert.Equal("品牌,A", Pairs((List<Dictionary<string, string>>)video["attributes"], "name", "value"));
        Assert.StartsWith("$.data:Dictionary`2; $.data.item:Dictionary`2", (string)video["structure"]);

        // The same URL in both places is listed once, and a mismatched item id or text that is not
        // JSON gives null.
        var same = CategoryEvidence.Video("""
            {"data":{"item":{"itemId":"42","videos":[{"url":"https://cloud.video.taobao.com/a.mp4"}]},"video":{"videoDetail":{"url":"https://cloud.video.taobao.com/a.mp4"}}}}
            """, "42");
        Assert.Single((List<string>)same["videos"]);
        Assert.Null(CategoryEvidence.Video("""{"data":{"item":{"itemId":"41"}}}""", "42"));
        Assert.Null(CategoryEvidence.Video("not json", "42"));
    }

    [Fact]
    public void StructureListsPathsAndReturnCodes()
    {
        // Each path is typed with its runtime type name, so decoded objects show as Dictionary`2
        // and arrays as Object[]. "1bad" is skipped. A ret code is kept before "::", or whole when
        // there is no "::", and "bad code" is rejected.
        Assert.Equal("$.ret:Object[]; $.data:Dictionary`2; $.data.n:Int32; return_code=FAIL_SYS_TOKEN_EXOIRED; return_code=RGV",
            CategoryEvidence.Structure("""cb({"ret":["FAIL_SYS_TOKEN_EXOIRED::令牌过期","RGV","bad code::x"],"data":{"n":1,"1bad":2}})"""));
        // Paths stop five levels down, so f never appears.
        Assert.Equal("$.a:Dictionary`2; $.a.b:Dictionary`2; $.a.b.c:Dictionary`2; $.a.b.c.d:Dictionary`2; $.a.b.c.d.e:Dictionary`2",
            CategoryEvidence.Structure("""{"a":{"b":{"c":{"d":{"e":{"f":1}}}}}}"""));
        Assert.Equal("not JSON/JSONP", CategoryEvidence.Structure("<html>"));
        Assert.Equal("JSON decoding failed", CategoryEvidence.Structure("{nope"));
        // 2,097,153 spaces is past the size limit, which is checked before any JSON test.
        Assert.Equal("response too large", CategoryEvidence.Structure(new string(' ', 2097153)));
        // 150 keys give 100 entries, so the summary is capped at 100.
        var wide = "{" + string.Join(",", Enumerable.Range(0, 150).Select(i => "\"k" + i + "\":1")) + "}";
        Assert.Equal(100, CategoryEvidence.Structure(wide).Split(';').Length);
    }

    [Fact]
    public void ParseDocumentReadsEmbeddedItemsAndRefusesAmbiguity()
    {
        // JSON objects embedded in the script are scanned with string escapes respected, so the
        // quoted "}" does not end an object. Only the object whose itemId is exactly 12 counts, so
        // the 123 item is ignored.
        var page = CategoryEvidence.ParseDocument("""
            <script>var g={"item":{"itemId":"123","cid":9}};var x={"itemId":"12","title":"a \"}\" b","cid":"77"};</script>
            """, "12");
        Assert.Equal("77", page["category_id"]);
        Assert.Equal("document.JSON.item.cid", page["field"]);

        // Two objects agreeing on category 5 are accepted, and the field reported is cid.
        // Conflicting values, an unclosed object and a non-digit expected id give null.
        var agreeing = CategoryEvidence.ParseDocument("""{"itemId":12,"categoryId":"5"} {"itemId":"12","cid":"5"}""", "12");
        Assert.Equal("document.JSON.item.cid", agreeing["field"]);
        Assert.Equal("document.JSON.item.categoryId",
            CategoryEvidence.ParseDocument("""{"itemId":"12","categoryId":"5"}""", "12")["field"]);
        Assert.Null(CategoryEvidence.ParseDocument("""{"itemId":"12","cid":"5"} {"itemId":"12","cid":"6"}""", "12"));
        Assert.Null(CategoryEvidence.ParseDocument("""{"itemId":"12","cid":"5" """, "12"));
        Assert.Null(CategoryEvidence.ParseDocument("""{"itemId":"12","cid":"5"}""", "1.2"));
    }

    [Fact]
    public void DocumentStructureReportsFieldsAndScriptsWithoutContent()
    {
        // The first script is 28 characters and assigns g_config, yet its content is not shown.
        // The empty script is left out, and the uppercase SCRIPT with src is counted by its
        // 8-character body. Category-like names are found in plain text as well as in JSON keys.
        Assert.Equal("HTML itemId fields=1; categoryId fields=1; cid fields=0; category-like names=categoryId,rootCategory,catId; scripts=length=28,assignment=g_config / length=8,assignment=none",
            CategoryEvidence.DocumentStructure("""
                <script>window.g_config={"secret":1}</script><script></script><SCRIPT src=x>alert(1)</SCRIPT>
                {"itemId":"1","categoryId":"2"} rootCategory catId
                """));
    }
}

/*
 * Pulls an item's category, media, attributes and SKU prices out of JSON or JSONP detail responses
 * and HTML pages, and keeps only data whose itemId matches a numeric id supplied by the caller.
 * ItemId reads that id from a product URL, and DetailResponse recognises detail API URLs. Parse,
 * Description and Video decode bodies with JavaScriptSerializer, which gives
 * Dictionary<string,object> for objects and object[] for arrays. Parse and Video pass the decoded
 * tree to Media, Attributes and SkuPrices, and the Obj, Value and Child helpers turn a missing or
 * mistyped key into null or an empty string instead of an exception. ParseDocument runs Parse
 * again on item objects cut out of HTML. Structure, DocumentStructure and Describe build short
 * shape summaries for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

public static class CategoryEvidence {
  /// <summary>
  /// Returns the id only for the three listed hosts, and for the mobile host only on its exact
  /// detail path. The digits must be followed by &amp; or the end of the query, so
  /// "?spm=x&amp;id=123" gives "123" and "id=12a" gives an empty string.
  /// </summary>
  public static string ItemId(string url){
    Uri u;
    if(!Uri.TryCreate(url,UriKind.Absolute,out u) || (u.Host!="item.taobao.com" && u.Host!="detail.tmall.com" && !(u.Host=="h5.m.taobao.com" && u.AbsolutePath=="/awp/core/detail.htm"))) return "";
    Match m=Regex.Match(u.Query,@"(?:^|[?&])id=(\d+)(?:&|$)");
    return m.Success ? m.Groups[1].Value : "";
  }
  public static bool DetailResponse(string url){
    Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u) || u.Scheme!="https") return false;
    // Accepts the bare domain or any subdomain. The leading dot in the suffix check stops a host
    // such as "nottaobao.com" from matching.
    bool shopDomain=u.Host=="taobao.com" || u.Host.EndsWith(".taobao.com") || u.Host=="tmall.com" || u.Host.EndsWith(".tmall.com");
    return shopDomain && u.AbsolutePath.StartsWith("/h5/mtop.") && u.AbsolutePath.IndexOf("detail",StringComparison.OrdinalIgnoreCase)>=0;
  }
  static Dictionary<string,object> Obj(object v){ return v as Dictionary<string,object>; }
  /// <summary>
  /// Gives "" for a null dictionary, a missing key or a null value, so callers compare against ""
  /// and never against null.
  /// </summary>
  static string Value(Dictionary<string,object> d,string key){ object v; return d!=null && d.TryGetValue(key,out v)? Convert.ToString(v):""; }
  static Dictionary<string,object> Child(Dictionary<string,object> d,string key){ object v; return d!=null && d.TryGetValue(key,out v)?Obj(v):null; }
  public static Dictionary<string,object> Parse(string body,string expected){
    // The expected id must be all digits. Bodies over 2097152 characters are rejected before any
    // regex runs on them.
    if(!Regex.IsMatch(expected??"",@"^\d+$") || body==null || body.Length>2097152) return null;
    body=body.Trim();
    if(!body.StartsWith("{")){
      // Unwraps a callback(...) wrapper with an optional semicolon. Singleline lets the payload
      // span newlines, and the greedy group runs to the last closing parenthesis.
      Match jsonp=Regex.Match(body,@"^[A-Za-z_$][\w$]*\s*\((.*)\)\s*;?$",RegexOptions.Singleline);
      if(!jsonp.Success) return null;
      body=jsonp.Groups[1].Value;
    }
    Dictionary<string,object> root;
    try{ root=Obj(new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=2097152}.DeserializeObject(body)); }catch{return null;}
    Dictionary<string,object> data=Child(root,"data"),item=Child(data,"item");
    // Compares the two ids as strings, so a numeric itemId of 123 still converts to "123" and
    // matches.
    if(item==null || Value(item,"itemId")!=expected) return null;
    string category=Value(item,"categoryId"), cid=Value(item,"cid");
    // If both fields are present and disagree, the item is treated as ambiguous and rejected.
    // Otherwise categoryId wins and cid is the fallback, so categoryId "" with cid "77" gives
    // "77".
    if(category!="" && cid!="" && category!=cid) return null; if(category=="") category=cid;
    // Accepts only positive integers with no leading zero, so "0" and "012" both return null.
    if(!Regex.IsMatch(category,@"^[1-9]\d*$")) return null;
    // "field" records which key supplied the category, and ParseDocument rewrites it later.
    return new Dictionary<string,object>{{"item_id",expected},{"category_id",category},{"title",Value(item,"title")},{"media",Media(item)},{"attributes",Attributes(data)},{"skus",SkuPrices(data)},{"root_category_id",Value(item,"rootCategoryId")},{"category_name",Value(item,"categoryName")},{"field",Value(item,"categoryId")!=""?"data.item.categoryId":"data.item.cid"}};
  }
  /// <summary>
  /// Walks data.props.groupProps. Every array-valued entry of each group object holds objects whose
  /// key/value pairs become attributes. The first occurrence of a name wins, so a later duplicate
  /// is dropped even if its value differs.
  /// </summary>
  public static List<Dictionary<string,string>> Attributes(Dictionary<string,object> data){
    List<Dictionary<string,string>> result=new List<Dictionary<string,string>>();
    HashSet<string> seen=new HashSet<string>();
    Action<string,object> add=delegate(string name,object value){
      name=(name??"").Trim();
      string text="";
      // ValueType covers numbers and booleans. A nested object leaves text empty, so that
      // attribute is skipped.
      if(value is string||value is ValueType) text=Convert.ToString(value).Trim();
      else if(value is object[]){
        List<string> parts=new List<string>();
        // Array elements that are not scalars are dropped before the remaining parts are joined
        // with the fixed separator.
        foreach(object part in (object[])value) if(part is string||part is ValueType) parts.Add(Convert.ToString(part));
        text=string.Join("、",parts.ToArray());
      }
      if(name!="" && text!="" && seen.Add(name)) result.Add(new Dictionary<string,string>{{"name",name},{"value",text}});
    };
    Dictionary<string,object> props=Child(data,"props"); object groups;
    if(props!=null && props.TryGetValue("groupProps",out groups) && groups is object[])
      foreach(object groupObject in (object[])groups) {
        Dictionary<string,object> group=Obj(groupObject); if(group==null) continue;
        foreach(object sectionValue in group.Values) if(sectionValue is object[])
          foreach(object entryObject in (object[])sectionValue) { Dictionary<string,object> entry=Obj(entryObject); if(entry==null) continue;
            foreach(KeyValuePair<string,object> pair in entry) add(pair.Key,pair.Value);
          }
      }
    return result;
  }
  static object[] Items(Dictionary<string,object> obj,string key){ object v; return obj!=null && obj.TryGetValue(key,out v) && v is object[]?(object[])v:new object[0]; }
  /// <summary>
  /// Maps each "pid:vid" from skuBase.props to its value object. Each SKU's price is then read from
  /// skuCore.sku2info[skuId].price.priceText, and its propPath is resolved into a spec label.
  /// </summary>
  public static List<Dictionary<string,string>> SkuPrices(Dictionary<string,object> data){
    List<Dictionary<string,string>> result=new List<Dictionary<string,string>>();
    Dictionary<string,object> skuBase=Child(data,"skuBase"),skuCore=Child(data,"skuCore");
    // When skuCore is not directly under data, each apiStack entry's "value" string is parsed as
    // JSON. The first entry that contains skuCore is used, and entries that fail to parse are
    // ignored.
    if(skuCore==null) foreach(object api in Items(data,"apiStack")) {
      try { Dictionary<string,object> body=Obj(new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=2097152}.DeserializeObject(Value(Obj(api),"value"))); skuCore=Child(body,"skuCore"); if(skuCore!=null) break; } catch {}
    }
    Dictionary<string,object> sku2=Child(skuCore,"sku2info");
    if(skuBase==null || sku2==null) return result;
    Dictionary<string,Dictionary<string,object>> values=new Dictionary<string,Dictionary<string,object>>();
    foreach(object p in Items(skuBase,"props")) {
      // The key format matches propPath segments: propPath "10:1;20:5" later looks up "10:1" and
      // "20:5". A repeated key keeps the last value seen.
      Dictionary<string,object> prop=Obj(p); foreach(object v in Items(prop,"values")) { Dictionary<string,object> value=Obj(v); if(value!=null) values[Value(prop,"pid")+":"+Value(value,"vid")]=value; }
    }
    foreach(object o in Items(skuBase,"skus")) {
      Dictionary<string,object> sku=Obj(o),priceObj=Child(Child(sku2,Value(sku,"skuId")),"price");
      string id=Value(sku,"skuId"), price=Value(priceObj,"priceText");
      decimal amount;
      // The price must be digits with at most two decimals and must be above zero. "12.50" passes,
      // while "12.345", "0" and "1,200" skip that SKU.
      if(id=="" || !Regex.IsMatch(price,@"^\d+(\.\d{1,2})?$") || !decimal.TryParse(price,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out amount) || amount<=0) continue;
      List<string> parts=new List<string>(); string media="",valueId=""; bool complete=true;
      // Every segment must resolve to a named value or the whole SKU is dropped, and an empty
      // propPath splits into a single "" that fails this lookup. valueId ends as the last
      // segment's vid, and the image comes from the first value that has an accepted image.
      foreach(string key in Value(sku,"propPath").Split(';')) {
        Dictionary<string,object> value; if(!values.TryGetValue(key,out value) || Value(value,"name")=="") { complete=false;break; } parts.Add(Value(value,"name")); valueId=Value(value,"vid"); if(media=="") media=MediaUrl(Value(value,"image"));
      }
      if(!complete || parts.Count==0) continue;
      // property_value_id is filled only for single-property SKUs. reference_price repeats the
      // parsed price.
      result.Add(new Dictionary<string,string>{{"sku_id",id},{"spec",string.Join(" / ",parts.ToArray())},{"price",price},{"reference_price",price},{"image",media},{"property_value_id",parts.Count==1?valueId:""},{"source","商品详情接口SKU报价（当前账号可见，未认定为券后价）"}});
    }
    return result;
  }
  static string MediaUrl(string value){
    if(value.StartsWith("//")) value="https:"+value; Uri u;
    if(!Uri.TryCreate(value,UriKind.Absolute,out u) || u.Scheme!="https" || u.UserInfo != "") return "";
    foreach(string host in new[]{"alicdn.com","taobaocdn.com","tbcdn.cn","cloud.video.taobao.com","cloud.video.tmall.com"}) if(u.Host==host || u.Host.EndsWith("."+host)) return value;
    return "";
  }
  /// <summary>
  /// Besides the images and videos lists, every key containing "video" in any case is recorded as
  /// key:type for diagnostics. Numeric id or videoId values found inside its object-array elements
  /// are also collected.
  /// </summary>
  static Dictionary<string,object> Media(Dictionary<string,object> item){
    List<string> images=new List<string>(),videos=new List<string>(),videoIds=new List<string>(),visibleVideoFields=new List<string>();
    object list;
    if(item.TryGetValue("images",out list) && list is object[]) foreach(object raw in (object[])list) { string url=MediaUrl(Convert.ToString(raw)); if(url!="") images.Add(url); }
    if(item.TryGetValue("videos",out list) && list is object[]) foreach(object raw in (object[])list) { string url=MediaUrl(Value(Obj(raw),"url")); if(url!="") videos.Add(url); }
    foreach(KeyValuePair<string,object> pair in item) if(pair.Key.ToLowerInvariant().Contains("video")) {
      visibleVideoFields.Add(pair.Key + ":" + (pair.Value == null ? "null" : pair.Value.GetType().Name));
      if(pair.Value is object[]) foreach(object objectValue in (object[])pair.Value) { Dictionary<string,object> candidate=Obj(objectValue); if(candidate==null) continue; visibleVideoFields.Add(pair.Key + "[]:" + string.Join(",",candidate.Keys));
        foreach(string key in new[]{"id","videoId"}) { string id=Value(candidate,key); if(Regex.IsMatch(id,@"^\d+$")) videoIds.Add(id); }
      }
    }
    return new Dictionary<string,object>{{"images",images},{"videos",videos},{"video_ids",videoIds},{"video_structure",visibleVideoFields},{"desc_url",MediaUrl(Value(item,"descUrl"))}};
  }
  /// <summary>
  /// The expected id is checked against the JSON carried in the request URL's "data" query
  /// parameter. Images are then taken from componentData entries whose keys contain detail_pic_.
  /// </summary>
  public static Dictionary<string,object> Description(string body,string request,string expected){
    try{
      System.Web.Script.Serialization.JavaScriptSerializer serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=2097152};
      // new Uri throws on a malformed request, and the outer catch turns that into null.
      Match q=Regex.Match(new Uri(request).Query,@"(?:[?&])data=([^&]+)");
      if(!q.Success) return null;
      Dictionary<string,object> input=Obj(serializer.DeserializeObject(Uri.UnescapeDataString(q.Groups[1].Value)));
      if(Value(input,"id")!=expected) return null;
      body=body.Trim();
      if(!body.StartsWith("{")){Match jsonp=Regex.Match(body,@"^[A-Za-z_$][\w$]*\s*\((.*)\)\s*;?$",RegexOptions.Singleline);if(!jsonp.Success)return null;body=jsonp.Groups[1].Value;}
      Dictionary<string,object> parsed=Obj(serializer.DeserializeObject(body));
      Dictionary<string,object> container=Child(Child(Child(parsed,"data"),"components"),"componentData");
      if(container==null) return null;
      List<string> keys=new List<string>();
      foreach(string key in container.Keys){ if(key.Contains("detail_pic_"))keys.Add(key); }
      // Sorts by trailing number, so detail_pic_10 comes after detail_pic_2. A key without
      // trailing digits parses to 0 and sorts first.
      keys.Sort(delegate(string a,string b){ int x,y;int.TryParse(Regex.Match(a,@"\d+$").Value,out x);int.TryParse(Regex.Match(b,@"\d+$").Value,out y);return x.CompareTo(y); });
      List<string> images=new List<string>();
      // A repeated URL is skipped, so each image keeps its first position.
      foreach(string key in keys){ string u=MediaUrl(Value(Child(Child(container,key),"model"),"picUrl")); if(u!="" && !images.Contains(u))images.Add(u); }
      // The rich-text HTML is read only when no picture component produced an image. Attribute
      // values are HTML-decoded, so "&amp;" becomes "&".
      if(images.Count==0){
        string html=Value(Child(Child(container,"desc_richtext_pc"),"model"),"text");
        foreach(Match m in Regex.Matches(html,@"(?:src|data-src|data-ks-lazyload)\s*=\s*[""']([^""']+)[""']",RegexOptions.IgnoreCase)){
          string u=MediaUrl(WebUtility.HtmlDecode(m.Groups[1].Value)); if(u!="" && !images.Contains(u))images.Add(u);
        }
      }
      List<string> structure=new List<string>();
      foreach(KeyValuePair<string,object> item in container){
        // Lists at most 50 components, and only keys of 1 to 100 characters from the allowed set.
        if(structure.Count>=50) break; if(!Regex.IsMatch(item.Key,@"^[A-Za-z_0-9-]{1,100}$")) continue;
        Dictionary<string,object> model=Child(Obj(item.Value),"model");
        structure.Add(item.Key+":model="+(model==null?"null":string.Join(",",model.Keys)));
      }
      return new Dictionary<string,object>{{"item_id",expected},{"detail_images",images},{"source","getdesc/7.0"},{"component_structure",structure}};
    }catch{return null;}
  }
  public static Dictionary<string,object> Video(string body,string expected){
    // Unlike Parse, this does not check that the JSONP match succeeded. Any exception here, or
    // later in the method, returns null.
    try{body=body.Trim();if(!body.StartsWith("{")){Match m=Regex.Match(body,@"^[A-Za-z_$][\w$]*\s*\((.*)\)\s*;?$",RegexOptions.Singleline);body=m.Groups[1].Value;}
      Dictionary<string,object> root=Obj(new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=2097152}.DeserializeObject(body));
      Dictionary<string,object> data=Child(root,"data"),item=Child(data,"item");
      if(Value(item,"itemId")!=expected)return null;
      Dictionary<string,object> video=Child(Child(data,"video"),"videoDetail"),media=Media(item);
      // The list inside media is changed in place: the playable URL from data.video.videoDetail is
      // appended when it is accepted and not already present.
      List<string> allVideos=(List<string>)media["videos"]; string playable=MediaUrl(Value(video,"url")); if(playable!="" && !allVideos.Contains(playable)) allVideos.Add(playable);
      return new Dictionary<string,object>{{"item_id",expected},{"videos",allVideos},{"video_structure",media["video_structure"]},{"source","pcdetail/1.0"},{"attributes",Attributes(data)},{"skus",SkuPrices(data)},{"structure",Structure(body)}};
    }catch{return null;}
  }
  /// <summary>
  /// Returns a readable summary instead of throwing. Each entry is a property path with its runtime
  /// type name, such as "$.data:Dictionary`2", followed by any return codes.
  /// </summary>
  public static string Structure(string body){
    if(body==null || body.Length>2097152) return "response too large";
    body=body.Trim();
    if(!body.StartsWith("{")){
      Match m=Regex.Match(body,@"^[A-Za-z_$][\w$]*\s*\((.*)\)\s*;?$",RegexOptions.Singleline);
      if(!m.Success) return "not JSON/JSONP";
      body=m.Groups[1].Value;
    }
    try{
      object parsed=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=2097152}.DeserializeObject(body);
      List<string> paths=new List<string>();
      Describe(parsed,"$",0,paths);
      Dictionary<string,object> root=Obj(parsed); object ret;
      if(root!=null && root.TryGetValue("ret",out ret) && ret is object[])
        foreach(object value in (object[])ret){ Match m=Regex.Match(Convert.ToString(value),@"^[A-Z_0-9]+(?=::|$)"); if(m.Success)paths.Add("return_code="+m.Value); }
      return string.Join("; ",paths.ToArray());
    }catch{ return "JSON decoding failed"; }
  }
  public static Dictionary<string,object> ParseDocument(string body,string expected){
    // The id is checked to be digits only first, so inserting it into the pattern below adds no
    // regex metacharacters.
    if(body==null || body.Length>2097152 || !Regex.IsMatch(expected??"",@"^\d+$")) return null;
    Dictionary<string,object> result=null;
    foreach(Match idMatch in Regex.Matches(body,"\"itemId\"\\s*:\\s*\"?"+expected+"\"?\\s*[,}]")){
      // Starts at the nearest '{' before the match. This finds the item's own object only when no
      // nested object opens between that brace and itemId; otherwise Parse rejects the fragment.
      int start=body.LastIndexOf('{',idMatch.Index); if(start<0) continue;
      int depth=0,end=-1; bool inString=false,escape=false;
      // Counts braces outside string literals, skipping escaped quotes, and gives up after 262144
      // characters without a balanced close.
      for(int i=start;i<body.Length && i-start<262144;i++){
        char c=body[i];
        if(inString){ if(escape)escape=false; else if(c=='\\')escape=true; else if(c=='"')inString=false; continue; }
        if(c=='"'){inString=true;continue;}
        if(c=='{')depth++;
        if(c=='}' && --depth==0){end=i+1;break;}
      }
      if(end<0) continue;
      string raw=body.Substring(start,end-start);
      // Wraps the fragment as data.item so Parse applies the same checks. Because data holds only
      // the item, attributes and skus come back empty.
      Dictionary<string,object> candidate=Parse("{\"data\":{\"item\":"+raw+"}}",expected);
      if(candidate==null) continue;
      // All matching fragments must agree. If one gives category 123 and another 456, the whole
      // result is null.
      if(result!=null && (string)result["category_id"]!=(string)candidate["category_id"]) return null;
      result=candidate;
      result["field"]="document.JSON.item."+(((string)candidate["field"]).EndsWith("categoryId")?"categoryId":"cid");
    }
    return result;
  }
  public static string DocumentStructure(string body){
    HashSet<string> names=new HashSet<string>();
    foreach(Match m in Regex.Matches(body,@"\b(?:[A-Za-z_]*[Cc]ategory[A-Za-z_]*|[Cc]at[Ii]d|[Cc]id|[Cc]at_[Ii]d)\b")) names.Add(m.Value);
    List<string> scriptSlots=new List<string>();
    foreach(Match s in Regex.Matches(body,@"<script\b[^>]*>([\s\S]*?)</script>",RegexOptions.IgnoreCase)){
      string content=s.Groups[1].Value.Trim(); if(content.Length==0) continue;
      // For "window.__INIT__ = {...}" this records assignment=__INIT__. Scripts that do not start
      // with an assignment record "none".
      Match assignment=Regex.Match(content,@"^(?:window\.)?([A-Za-z_$][\w$]*)\s*=");
      scriptSlots.Add("length="+content.Length+",assignment="+(assignment.Success?assignment.Groups[1].Value:"none"));
    }
    return "HTML itemId fields="+Regex.Matches(body,"\"itemId\"\\s*:").Count+"; categoryId fields="+Regex.Matches(body,"\"categoryId\"\\s*:").Count+"; cid fields="+Regex.Matches(body,"\"cid\"\\s*:").Count+"; category-like names="+string.Join(",",names)+"; scripts="+string.Join(" / ",scriptSlots);
  }
  /// <summary>
  /// Recurses through objects only, since arrays fail Obj, for nesting levels 0 through 4. It stops
  /// once 100 paths exist. Keys outside the identifier pattern are skipped together with their
  /// subtrees.
  /// </summary>
  static void Describe(object value,string path,int depth,List<string> paths){
    if(depth>4 || paths.Count>=100) return;
    Dictionary<string,object> obj=Obj(value); if(obj==null) return;
    foreach(KeyValuePair<string,object> pair in obj) {
      if(!Regex.IsMatch(pair.Key,@"^[A-Za-z_][A-Za-z_0-9]{0,60}$")) continue; string next=path+"."+pair.Key;
      paths.Add(next+":"+(pair.Value==null?"null":pair.Value.GetType().Name)); Describe(pair.Value,next,depth+1,paths);
      if(paths.Count>=100) break;
    }
  }
}

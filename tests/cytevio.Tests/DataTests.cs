using Newtonsoft.Json;

namespace cytevio.Tests;

public class Poco
{
    public string Field;
    public int? Prop { get; set; }
}

public class DataTests
{
    [Fact]
    public void DataObjectsRoundTripThroughJson()
    {
        var d = F.From(new { Name = "a", N = 3 });
        d.Data("Inner").Set("X", 1.5).Data("Deep").Set("ok", true);
        d.List("Items").Add(F.Create().Set("k", "v"));
        d["tags"] = new List<object> { "x", 2 };
        var text = Json.Serialize(d, new FormatterOptions());
        Assert.Equal("{\"Name\":\"a\",\"N\":3,\"Inner\":{\"X\":1.5,\"Deep\":{\"ok\":true}},\"Items\":[{\"k\":\"v\"}],\"tags\":[\"x\",2]}", text);

        var back = (IData)Json.Deserialize(text, null, true);
        Assert.True(back.Data("inner").Data("DEEP").Bool("ok"));
        Assert.Equal(1.5, back.Data("inner").Get<double>("x"));
        Assert.Equal("v", Assert.IsType<List<IData>>(back["items"])[0].Str("K"));
        Assert.Equal(new object[] { "x", 2L }, Assert.IsType<List<object>>(back["tags"]));
        Assert.Equal(text, Json.Serialize(back, new FormatterOptions()));
        Assert.Equal(2, Assert.IsType<List<IData>>(Json.Deserialize("[{},{}]", typeof(IData), true)).Count);
    }

    [Fact]
    public void Keys_MatchAnyCase_AndKeepInsertionOrder()
    {
        var d = F.Create().Set("b", 1).Set("A", 2).Set("c", 3);
        d["B"] = 4;
        Assert.Equal(new[] { "b", "A", "c" }, d.Keys);
        Assert.Equal(4, d["b"]);
        Assert.True(d.Remove("a"));
        Assert.False(d.Contains("A"));
        Assert.False(d.Remove("A"));
        d["a"] = 5;
        Assert.Equal(new[] { "b", "c", "a" }, d.Keys);
    }

    [Fact]
    public void AbsentKeys_GiveDefaults_DataAndListCreateAndStore()
    {
        var d = F.Create();
        Assert.Null(d.Str("x"));
        Assert.Equal(0, d.Int("x"));
        Assert.False(d.Bool("x"));
        Assert.Equal(7, d.Get("x", 7));
        Assert.Null(d.GetData("x"));
        var inner = d.Data("X");
        Assert.Same(inner, d.GetData("x"));
        var list = d.List("L");
        Assert.Same(list, d.List("l"));
        d["e"] = new[] { 1, 2 }.Select(i => F.Create().Set("i", i));
        Assert.Equal(2, d.List("E")[1].Int("i"));
        Assert.IsAssignableFrom<IList<IData>>(d["e"]);
        // enumerating yields the values that are themselves IData
        Assert.Equal(new[] { inner }, d.ToList());
    }

    [Fact]
    public void Get_ConvertsStoredValues()
    {
        var g = Guid.NewGuid();
        var d = F.Create().Set("i", "42").Set("b", "true").Set("l", 5L).Set("f", 1.5).Set("g", g.ToString())
            .Set("e", "friday").Set("en", 2).Set("o", new { X = 1 }).Set("n", null);
        Assert.Equal(42, d.Int("I"));
        Assert.True(d.Bool("b"));
        Assert.Equal(5, d.Int("l"));
        Assert.Equal("1.5", d.Str("f"));
        Assert.Equal(g, d.Get<Guid>("g"));
        Assert.Equal(DayOfWeek.Friday, d.Get<DayOfWeek>("e"));
        Assert.Equal(DayOfWeek.Tuesday, d.Get<DayOfWeek>("en"));
        Assert.Equal(1, d.Get<IData>("o").Int("x"));
        Assert.Equal(42, d.Get(typeof(int?), "i"));
        Assert.Equal(9, d.Get("n", 9));
        Assert.Throws<InvalidCastException>(() => d.Get<int>("o"));
        Assert.Throws<FormatException>(() => d.Get<int>("e"));
    }

    [Fact]
    public void Assign_CopiesMembersOrEntries_SkippingNullsUnlessTold_AndReadsOptions()
    {
        var d = F.Create().Set("Field", "keep").Set("Prop", 1);
        d.Assign(new Poco { Prop = 2 });
        Assert.Equal("keep", d.Str("field"));
        Assert.Equal(2, d.Int("prop"));
        d.Assign(F.Create().Set("prop", null).Set("__meta", "qx-a").Set("__quoted", "true"));
        Assert.Equal(2, d.Int("Prop"));
        d.Assign(new Poco(), false);
        Assert.Null(d["field"]);
        Assert.True(d.Contains("field"));
        d.GetMeta(out var meta);
        d.GetOptions(out var funcs, out var quoted);
        Assert.Equal(("qx-a", false, true), (meta, funcs, quoted));
    }

    [Fact]
    public void Serialize_HonoursFormatterOptions()
    {
        var d = F.Create().Set("Empty", "").Set("Null", null).Set("Obj", F.Create()).Set("Poco", new Poco { Prop = 1 });
        Assert.Equal("{\"Empty\":\"\",\"Obj\":{},\"Poco\":{\"prop\":1}}", Json.Serialize(d, new FormatterOptions()));
        Assert.Equal("{\"Empty\":null,\"Null\":null,\"Poco\":{\"Field\":null,\"Prop\":1}}",
            Json.Serialize(d, new FormatterOptions { IncludeNulls = true, WriteEmptyStringAsNull = true, SkipEmptyObjects = true, UseCamelCase = false }));
        Assert.Contains("\n", Json.Serialize(d, indent: true));
        Assert.Equal("{\"f\":function(){},\"g\":\"fun\"}", Json.Serialize(F.Create().Set("f", "function(){}").Set("g", "fun"), functions: true));
        Assert.Equal("{\"f\":\"function(){}\"}", Json.Serialize(F.Create().Set("f", "function(){}")));
        Assert.Equal("[{\"a\":1}]", Json.Serialize(new[] { F.CreateConfig(F.Create().Set("a", 1)) }));
    }

    [Fact]
    public void Deserialize_BadText_GivesNullOrThrows_TypedTargetsStayTyped()
    {
        Assert.Null(Json.Deserialize("{bad", null, false));
        Assert.Null(Json.Deserialize("", typeof(IData), false));
        Assert.ThrowsAny<JsonException>(() => Json.Deserialize("{bad", null, true));
        Assert.Equal(3, ((Poco)Json.Deserialize("{\"Prop\":3}", typeof(Poco), true)).Prop);
        var mixed = Assert.IsType<List<object>>(Json.Deserialize("[1,{\"a\":null}]", null, true));
        Assert.True(((IData)mixed[1]).Contains("a"));
    }
}

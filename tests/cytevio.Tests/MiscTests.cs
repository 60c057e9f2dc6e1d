/*
 * Exercises five utilities with xUnit facts. DatabaseMaintenance loads an assembly from a path and
 * runs the class in it that implements IDatabaseMaintenance. DiscoverMeta flattens a type's
 * properties into field definitions, and Scanner infers definitions from parsed JSON rows. The
 * file also covers the license attribute check and the text helpers. The plug-in and model classes
 * at the top are the inputs these tests feed in. The test assembly's own location is used as the
 * plug-in path, so Maintenance here is the type the loader must find.
 */
using cytevio.data.maintenance;
using cytevio.data.meta;
using cytevio.license;
using cytevio.tracing;
using cytevio.util.common;

namespace cytevio.Tests;

// The abstract base comes first in the assembly; the plug-in is the class that implements it.
public abstract class MaintenanceBase : IDatabaseMaintenance
{
    public abstract IR<bool> Execute(string tag, string target, IData parameters, IData connectionData, ITracer tracer);
}

/// <summary>
/// Writes the tag, the target and the connection's "server" value into parameters, so the caller
/// can see that the call reached it.
/// </summary>
public class Maintenance : MaintenanceBase
{
    public override IR<bool> Execute(string tag, string target, IData parameters, IData connectionData, ITracer tracer)
    {
        // A tag of "throw" makes the plug-in fail, so the failure test can check that the
        // exception comes back as a failed result rather than escaping.
        if (tag == "throw")
            throw new InvalidOperationException("plug-in failed");
        // For tag "vacuum", target "db1" and server "s", this stores "vacuum:db1:s" under "done",
        // which the first test reads back.
        parameters.Set("done", $"{tag}:{target}:{connectionData.Str("server")}");
        // Success carrying a Warn message, so the caller sees Value true with Info() equal to
        // "Warn: ran".
        return true.AsRV(MsgType.Warn, "ran");
    }
}

public class Geo { public double Lat { get; set; } }
public class Address { public string City { get; set; } public Geo Geo { get; set; } }
public class Line { public string Sku { get; set; } public int Qty { get; set; } }
/// <summary>
/// Covers each shape DiscoverMeta handles: a plain int, a nullable int, an enum, an object nested
/// two levels, a list of objects, a string array and an object array.
/// </summary>
public class Order
{
    public int Id { get; set; }
    public int? Qty { get; set; }
    public DayOfWeek Day { get; set; }
    public Address Ship { get; set; }
    public List<Line> Lines { get; set; }
    public string[] Tags { get; set; }
    public Line[] Extra { get; set; }
}
/// <summary>
/// Refers to its own type through Parent and Children, to check that discovery stops instead of
/// recursing.
/// </summary>
public class Node { public string Name { get; set; } public Node Parent { get; set; } public List<Node> Children { get; set; } }
/// <summary>
/// A dictionary property, which DiscoverMeta refuses with an ApplicationException.
/// </summary>
public class WithDictionary { public Dictionary<string, int> Map { get; set; } }

/// <summary>
/// Marks the type with (ModuleType)1 and (LicenseType)2, so HasLicense can read the requirement
/// from the type or from an instance.
/// </summary>
[ModuleRequireLicense((ModuleType)1, (LicenseType)2)]
public class NeedsLicense { }

public class MiscTests
{
    /// <summary>
    /// Uses target "db1", fresh parameter and connection data and a NullTracer, so the failure
    /// cases differ only in path and tag.
    /// </summary>
    static IR<bool> Maintain(string assembly, string tag = "t") =>
        new DatabaseMaintenance().Execute(assembly, tag, "db1", F.Create(), F.Create(), new NullTracer());

    [Fact]
    public void DatabaseMaintenanceRunsTheCallersPlugIn()
    {
        var parameters = F.Create();
        // The test assembly's own file is the plug-in path, and parameters is kept so the test can
        // read what the plug-in wrote.
        var r = new DatabaseMaintenance().Execute(typeof(Maintenance).Assembly.Location, "vacuum", "db1", parameters, F.Create().Set("server", "s"), new NullTracer());
        Assert.Equal((true, "Warn: ran", "vacuum:db1:s"), (r.Value, r.Info(), parameters.Str("done")));
    }

    [Fact]
    public void DatabaseMaintenance_ReportsLookupAndPlugInFailures()
    {
        // A whitespace-only path counts as empty and is reported before any file lookup.
        Assert.Equal("Error: Assembly path is empty", Maintain(" ").Info());
        Assert.StartsWith("Error: Assembly path 'rel.dll' is a relative path", Maintain("rel.dll").Info());
        // The folder "none" under the temp directory gives an absolute path to a file that does
        // not exist.
        Assert.EndsWith("does not exists", Maintain(Path.Combine(Path.GetTempPath(), "none", "x.dll")).Info());
        // The assembly holding AppConfig is a real file that contains no IDatabaseMaintenance
        // implementation.
        Assert.EndsWith("does not contain a valid type implementing the 'IDatabaseMaintenance' interface", Maintain(typeof(AppConfig).Assembly.Location).Info());
        // An exception inside the plug-in comes back as a false result whose Info() carries the
        // exception message.
        var thrown = Maintain(typeof(Maintenance).Assembly.Location, "throw");
        Assert.False(thrown.Value);
        Assert.Contains("plug-in failed", thrown.Info());
    }

    [Fact]
    public void DiscoverMetaFromAType()
    {
        var defs = typeof(Order).DiscoverMeta();
        // Nested object properties flatten into '#'-joined paths such as Ship#Geo#Lat. Collections
        // stay single entries, and "__id" is appended last.
        Assert.Equal(new[] { "Id", "Qty", "Day", "Ship#City", "Ship#Geo#Lat", "Lines", "Tags", "Extra", "__id" }, defs.Select(d => d.Name));
        // The nullable int maps to int and the enum to string. Collection entries have a null Type
        // because their columns live in SubDefs.
        Assert.Equal(new[] { typeof(int), typeof(int), typeof(string), typeof(string), typeof(double), null, null, null, typeof(string) }, defs.Select(d => d.Type));
        // Each collection's SubDefs start with "__parentId", which links child rows back to the
        // owner; object items then add their own properties.
        Assert.Equal(new[] { "__parentId", "Sku", "Qty" }, defs[5].SubDefs.Select(d => d.Name));
        // A string array gets a single "#item" column for its values.
        Assert.Equal(new[] { "__parentId", "#item" }, defs[6].SubDefs.Select(d => d.Name));
        Assert.Equal(new[] { "__parentId", "Sku", "Qty" }, defs[7].SubDefs.Select(d => d.Name));
    }

    [Fact]
    public void DiscoverMeta_FiltersPaths_RefusesDictionaries_TypeTests()
    {
        // The filter sees '#'-joined paths, so rejecting "Ship#Geo" drops Lat beneath it. With
        // every collection rejected, no "__id" is appended either.
        var defs = typeof(Order).DiscoverMeta((name, type) => name != "Ship#Geo" && name != "Lines" && name != "Tags" && name != "Extra");
        Assert.Equal(new[] { "Id", "Qty", "Day", "Ship#City" }, defs.Select(d => d.Name));
        // Dictionaries are refused outright rather than skipped.
        Assert.Throws<ApplicationException>(() => typeof(WithDictionary).DiscoverMeta());
        // A type that refers to itself is not expanded again.
        Assert.Equal(new[] { "Name", "Children", "__id" }, typeof(Node).DiscoverMeta().Select(d => d.Name));
        // A string is not counted as enumerable, even though it implements IEnumerable<char>.
        Assert.False("s".IsEnumerable());
        Assert.True(new List<int>().IsEnumerable());
        Assert.True(typeof(string[]).IsEnumerableOf<string>());
        Assert.False(typeof(int[]).IsEnumerableOf<string>());
        // A null object counts as simple.
        Assert.True(((object)null).IsSimpleType());
        // typeof(string).GetType() is the runtime Type class itself, which is also expected to
        // count as simple.
        Assert.True(typeof(Guid).IsSimpleType() && typeof(DayOfWeek).IsSimpleType() && typeof(string).GetType().IsSimpleType());
        // Nullable value types are not simple, unlike their plain forms.
        Assert.False(typeof(Order).IsSimpleType() || typeof(int?).IsSimpleType());
    }

    [Fact]
    public void ScanFieldsFromData()
    {
        // The result is cast to List<IData>. Row one has a null v, a nested addr, an items list
        // and tags. Row two gives v a value, sets addr to null and has an item whose only extra
        // field is null.
        var rows = (List<IData>)Json.Deserialize("[{\"id\":1,\"v\":null,\"addr\":{\"city\":\"c\"},\"items\":[{\"sku\":\"a\"},{\"sku\":null,\"qty\":2}],\"tags\":[\"x\"]}," +
            "{\"id\":2,\"v\":1.5,\"addr\":null,\"items\":[{\"sku\":\"b\",\"n\":null}]}]", null, true);
        // Definitions from both rows are merged into one set and keyed by name.
        var defs = new Scanner().ScanArray(rows).ToDictionary(d => d.Name);
        // Keys are sorted ordinally so the comparison does not depend on output order. "addr#city"
        // is present even though row two's addr is null.
        Assert.Equal(new[] { "__id", "addr#city", "id", "items", "tags", "v" }, defs.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // Integral JSON numbers come back as long and 1.5 as double. v is null in row one, so its
        // type comes from row two.
        Assert.Equal((typeof(long), typeof(double), typeof(string)), (defs["id"].Type, defs["v"].Type, defs["addr#city"].Type));
        // Item fields merge across every item of every row in first-seen order. "qty" appears only
        // in row one's second item and "n" only in row two, yet both are listed.
        Assert.Equal(new[] { "__parentId", "sku", "qty", "n" }, defs["items"].SubDefs.Select(d => d.Name));
        // qty is the JSON number 2, so it is typed long.
        Assert.Equal(typeof(long), defs["items"].SubDefs[2].Type);
        Assert.Equal(new[] { "__parentId", "#item" }, defs["tags"].SubDefs.Select(d => d.Name));
        // An empty row list yields no definitions at all, not even "__id".
        Assert.Empty(new Scanner().ScanArray(new List<IData>()));
    }

    [Fact]
    public void LicenceCheckRefusesEveryModule()
    {
        // The requirement is checked three ways: by module and license value directly, through the
        // attributed type, and through an instance.
        Assert.False(ModuleRequireLicenseAttribute.HasLicense((ModuleType)1, (LicenseType)2));
        Assert.False(ModuleRequireLicenseAttribute.HasLicense(typeof(NeedsLicense), (LicenseType)2));
        Assert.False(ModuleRequireLicenseAttribute.HasLicense(new NeedsLicense(), (LicenseType)2));
        // (LicenseType)3 passes for the same type. A type without the attribute passes, and a null
        // type fails.
        Assert.True(ModuleRequireLicenseAttribute.HasLicense(typeof(NeedsLicense), (LicenseType)3));
        Assert.True(ModuleRequireLicenseAttribute.HasLicense(typeof(object), (LicenseType)2));
        Assert.False(ModuleRequireLicenseAttribute.HasLicense((Type)null, (LicenseType)2));
    }

    [Fact]
    public void TextUtilities()
    {
        // Xml escaping turns each of < > & " ' into its entity.
        Assert.Equal("&lt;a&gt; &amp; &quot;&apos;", "<a> & \"'".Escape(EscapeType.Xml));
        // Sql escaping doubles single quotes, None leaves the text unchanged, and null passes
        // through as null.
        Assert.Equal(("O''Brien", "O'Brien", (string)null), ("O'Brien".Escape(EscapeType.Sql), "O'Brien".Escape(EscapeType.None), ((string)null).Escape(EscapeType.Sql)));
        // Placeholders are filled from an anonymous object's properties, and the escape is applied
        // to each value. A name with no matching property is left as written, and the int 3 is
        // written as text.
        Assert.Equal("Hi O''Brien, 3 $(missing)", TextUtil.FillTemplate("Hi $(Name), $(N) $(missing)", new { Name = "O'Brien", N = 3 }, EscapeType.Sql));
        // IData keys fill placeholders the same way as properties do.
        Assert.Equal("&lt;b&gt;", TextUtil.FillTemplate("$(v)", F.Create().Set("v", "<b>"), EscapeType.Xml));
        // A filled value that itself holds a placeholder is expanded again: $(A) becomes $(B),
        // which becomes b.
        Assert.Equal("b", TextUtil.FillTemplate("$(A)", new { A = "$(B)", B = "b" }));
        // Trail appends the character only when it is missing. The empty string gains it, and null
        // stays null.
        Assert.Equal(("a/", "a/", "/", (string)null), ("a".Trail('/'), "a/".Trail('/'), "".Trail('/'), ((string)null).Trail('/')));
        // The string overload checks the ending too: "x-" is unchanged and "x-y" gains "-".
        Assert.Equal(("x-", "x-y-"), ("x-".Trail("-"), "x-y".Trail("-")));
        Assert.Equal("a,b", new[] { "a", "b" }.Unsplit(','));
    }
}

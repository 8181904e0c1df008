/*
 * Rule tests for the panel's JSON: escaping, ids as strings, key order, the catalog.
 */
using System.Text.Json;
using StorageHub.Core;
using Xunit;

namespace StorageHub.Tests.Rules;

/// <summary>
/// Pins the exact JSON HubView writes for the panel, so key order and spacing are fixed: string
/// escaping, a full view, an empty home and the catalog. Parsing results back with System.Text.Json
/// confirms the text is valid JSON.
/// </summary>
public class HubViewTests
{
    [Theory]
    [InlineData(null, "\"\"")]
    [InlineData("say \"hi\"\\", "\"say \\\"hi\\\"\\\\\"")]
    [InlineData("a\nb\tc\u0001", "\"a\\u000ab\\u0009c\\u0001\"")]
    [InlineData("</script>", "\"\\u003c/script>\"")]
    [InlineData("x\u2028y\u2029z", "\"x\\u2028y\\u2029z\"")]
    [InlineData("苹果 ×2", "\"苹果 ×2\"")]
    public void Str_EscapesWhatWouldBreakAScript(string? text, string json)
    {
        Assert.Equal(json, HubView.Str(text));
        Assert.Equal(text ?? "", JsonSerializer.Deserialize<string>(json));
    }

    [Fact]
    public void Build_WritesTheWholeViewWithIdsAsStrings()
    {
        // Drawer and Basket keep their own kind names and Furniture shows as storage; only the
        // Drone bay gets drone:true, and the hub gets no marker.
        var home = new Inventory(
            new[]
            {
                new Storage(100, "Backpack", StorageKind.Bag),
                new Storage(9007199254740993, "Fridge \"A\"", StorageKind.Furniture),
                new Storage(302, "Drawer", StorageKind.Drawer),
                new Storage(400, "Basket", StorageKind.Basket),
                new Storage(500, "Drone", StorageKind.Furniture, DroneBay.Drone),
                new Storage(501, "Hub", StorageKind.Furniture, DroneBay.Hub),
            },
            new[]
            {
                new ItemStack(1, 1203, 25, 9007199254740993), new ItemStack(2, 1203, 3, 100),
                new ItemStack(3, 77, 2, 302), new ItemStack(4, 77, 5, Inventory.FloorOwnerId),
            },
            new Dictionary<int, string> { [1203] = "Apple", [77] = "Rope" });
        var rot = new[] { new RotRow(1203, "Apple", 1, Inventory.FloorOwnerId, "Floor", -1) };
        var keep = new KeepView(false, new[] { new KeepRow(1203, "Apple", 5, 3) });

        // Apple totals 28, its 25 in the fridge plus 3 in the backpack; the floor Rope stack of 5
        // is left out, so Rope totals 2 and, having no icon, writes null. In the rot row the floor
        // owner is written as the minimum long, and hours of -1 read as spoiled and urgent.
        var json = HubView.Build(home, id => id == 1203 ? "Res/Food/apple.png" : null, rot, keep, canSplit: false);

        Assert.Equal(
            "{\"storages\":[{\"id\":\"100\",\"name\":\"Backpack\",\"kind\":\"bag\"}," +
            "{\"id\":\"9007199254740993\",\"name\":\"Fridge \\\"A\\\"\",\"kind\":\"storage\"}," +
            "{\"id\":\"302\",\"name\":\"Drawer\",\"kind\":\"drawer\"},{\"id\":\"400\",\"name\":\"Basket\",\"kind\":\"basket\"}," +
            "{\"id\":\"500\",\"name\":\"Drone\",\"kind\":\"storage\",\"drone\":true},{\"id\":\"501\",\"name\":\"Hub\",\"kind\":\"storage\"}]," +
            "\"items\":[{\"id\":1203,\"name\":\"Apple\",\"icon\":\"Res/Food/apple.png\",\"total\":28,\"at\":[[\"100\",3],[\"9007199254740993\",25]]}," +
            "{\"id\":77,\"name\":\"Rope\",\"icon\":null,\"total\":2,\"at\":[[\"302\",2]]}]," +
            "\"rot\":[{\"id\":1203,\"name\":\"Apple\",\"icon\":\"Res/Food/apple.png\",\"count\":1,\"at\":\"-9223372036854775808\"," +
            "\"where\":\"Floor\",\"left\":\"spoiled\",\"urgent\":true,\"hours\":-1}]," +
            "\"keep\":{\"on\":false,\"rows\":[{\"id\":1203,\"name\":\"Apple\",\"icon\":\"Res/Food/apple.png\",\"amount\":5,\"held\":3}]}," +
            "\"canSplit\":false}",
            json);
        // Reading the id back as a string keeps every digit.
        using var parsed = JsonDocument.Parse(json);
        Assert.Equal("9007199254740993", parsed.RootElement.GetProperty("storages")[1].GetProperty("id").GetString());
    }

    [Fact]
    public void Build_EmptyHomeStillSendsEverySectionWithKeepOn()
    {
        // Left-out arguments default to keep on and splitting allowed, and the icon answer never
        // appears because nothing is listed.
        Assert.Equal(
            "{\"storages\":[],\"items\":[],\"rot\":[],\"keep\":{\"on\":true,\"rows\":[]},\"canSplit\":true}",
            HubView.Build(Inventory.Empty, _ => "never"));
    }

    [Fact]
    public void Catalog_IsSortedByNameThenId()
    {
        var items = new[] { new CatalogItem(77, "rope"), new CatalogItem(1203, "Apple"), new CatalogItem(5, "Apple") };

        // Apple with id 5 comes before Apple with id 1203, and lowercase rope follows both.
        Assert.Equal(
            "[{\"id\":5,\"name\":\"Apple\",\"icon\":null},{\"id\":1203,\"name\":\"Apple\",\"icon\":\"a.png\"},{\"id\":77,\"name\":\"rope\",\"icon\":null}]",
            HubView.Catalog(items, id => id == 1203 ? "a.png" : null));
        Assert.Equal("[]", HubView.Catalog(Array.Empty<CatalogItem>(), _ => null));
    }
}

/*
 * Tests the settlement database loaded from the shipped data. It covers name search ranking,
 * custom names and their id-keyed save form, and id lookup. It also covers data rules (a
 * population floor, one capital, a single parent tree) and queries for what is visible in an area.
 * xUnit makes a new instance for each test, so each test loads its own database and renames do not
 * leak between tests.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace AnonymousNet.Tests;

public class GeoDatabaseTests
{
    private readonly GeoDatabase _database = LoadDatabase();

    internal static GeoDatabase LoadDatabase()
    {
        var database = new GeoDatabase();
        database.Load();
        return database;
    }

    private string NameAt(int index) => _database.Settlements[index].Name;

    [Fact]
    public void FindByNamePutsExactBeforePrefixBeforeSubstringAndIgnoresCaseAndSpaces()
    {
        // The query is trimmed and compared without case. The exact match "Клин" comes before the
        // prefix match "Клинцы".
        Assert.Equal(new[] { "Клин", "Клинцы" }, _database.FindByName("  кЛиН ").Select(NameAt));
        Assert.Equal("Москва", NameAt(_database.FindByName("Москва")[0]));
        var matches = _database.FindByName("НОВО", 100).Select(NameAt).ToList();
        Assert.Contains("Иваново", matches);
        Assert.Equal("Новосибирск", matches[0]);
        // Once the first name without the "Ново" prefix appears, no later name has it, so all
        // prefix matches come before substring matches such as "Иваново".
        Assert.All(matches.SkipWhile(name => name.StartsWith("Ново")), name => Assert.False(name.StartsWith("Ново")));
        // The second argument caps the results, and a query of only spaces finds nothing.
        Assert.Single(_database.FindByName("а", 1));
        Assert.Empty(_database.FindByName("   "));
    }

    [Fact]
    public void CustomNamesRenameResetAndComeBackFromASaveKeyedById()
    {
        int klin = _database.FindByName("Клин", 1)[0];
        int tver = _database.FindByName("Тверь", 1)[0];
        _database.SetCustomName(klin, "Новый Клин");
        // Renaming to the original name records nothing, so CustomNames holds only the Клин entry.
        _database.SetCustomName(tver, "Тверь");
        Assert.Equal("Новый Клин", NameAt(klin));
        Assert.Equal("Клин", _database.GetOriginalName(klin));
        // Custom names are keyed by settlement Id, not by list index.
        Assert.Equal(new Dictionary<int, string> { [_database.Settlements[klin].Id] = "Новый Клин" }, _database.CustomNames);
        Assert.Equal(new[] { klin }, _database.FindByName("новый клин"));

        var saved = _database.CustomNames;
        _database.ResetSettlementName(klin);
        Assert.Equal("Клин", NameAt(klin));
        Assert.Empty(_database.CustomNames);

        // An id that matches no settlement is added. Applying the names still restores "Новый
        // Клин" without failing, and applying null clears every custom name.
        saved[123456789] = "Нигде";
        _database.ApplyCustomNames(saved);
        Assert.Equal("Новый Клин", NameAt(klin));
        _database.ApplyCustomNames(null);
        Assert.Equal("Клин", NameAt(klin));
        Assert.Empty(_database.CustomNames);
    }

    [Fact]
    public void IndexFromIdKnowsOnlyRealIds()
    {
        int moscow = _database.FindByName("Москва", 1)[0];
        Assert.Equal(moscow, _database.IndexFromId(_database.Settlements[moscow].Id));
        // Zero and negative ids map to -1.
        Assert.Equal(-1, _database.IndexFromId(0));
        Assert.Equal(-1, _database.IndexFromId(-42));
    }

    [Fact]
    public void ShippedDataHoldsTheLookedUpNamesAndOneConnectedTree()
    {
        Assert.All(_database.Settlements, settlement => Assert.True(settlement.Population >= 1000));
        foreach (string name in new[] { "Мухосранск", "Москва", "Тверь", "Клин", "Симферополь", "Севастополь", "Керчь", "Ялта",
                     "Санкт-Петербург", "Казань", "Самара", "Екатеринбург", "Тюмень", "Омск", "Новосибирск", "Красноярск",
                     "Иркутск", "Якутск", "Хабаровск", "Владивосток" })
            Assert.Equal(name, NameAt(_database.FindByName(name, 1).Single()));
        int pilot = _database.FindByName("Мухосранск", 1)[0];
        Assert.Equal(2222, _database.Settlements[pilot].Population);
        Assert.Single(_database.Settlements, settlement => settlement.Kind == SettlementKind.Capital);

        // A root is an index whose parent is negative or itself, and exactly one must exist. Each
        // index then walks up its parents for at most Count + 1 steps and must reach that root,
        // which rules out cycles and separate trees.
        var roots = Enumerable.Range(0, _database.Count)
            .Where(index => _database.GetParentIndex(index) < 0 || _database.GetParentIndex(index) == index).ToList();
        Assert.Single(roots);
        for (int index = 0; index < _database.Count; index++)
        {
            int current = index, steps = 0;
            while (current != roots[0] && steps++ <= _database.Count) current = _database.GetParentIndex(current);
            Assert.Equal(roots[0], current);
        }
    }

    [Fact]
    public void QueryVisibleReturnsTheMostImportantInsideTheBounds()
    {
        int moscow = _database.FindByName("Москва", 1)[0];
        // A 0.04 × 0.04 box centred on Moscow, queried with a limit of 3. Moscow must come first,
        // every result must lie inside the box, and the rest must be ordered by falling
        // population.
        var around = new Godot.Rect2(_database.Settlements[moscow].Position - new Godot.Vector2(0.02f, 0.02f), new Godot.Vector2(0.04f, 0.04f));
        var visible = _database.QueryVisible(around, 0, 3);
        Assert.Equal(moscow, visible[0]);
        Assert.Equal(3, visible.Count);
        Assert.All(visible, index => Assert.True(around.HasPoint(_database.Settlements[index].Position)));
        Assert.True(_database.Settlements[visible[1]].Population >= _database.Settlements[visible[2]].Population);
    }
}

/*
 * Loads settlement rows and outline polygons from tab- and space-separated text resources,
 * projects every coordinate into a normalized map space, and then answers lookups over that fixed
 * set by index. Load must run first. It fills the settlement array, the id index, an importance
 * order (tier, then population, both descending) and parent links from a spanning tree, and it
 * clears all custom names. Visibility and name searches walk the importance order, so stronger
 * settlements come first. Renames replace the name in the settlement array itself. The file names
 * and an id-keyed dictionary of overrides are kept for reset, export and reapplying.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;

namespace AnonymousNet;

public sealed class GeoDatabase
{
    private const string SettlementsPath = "res://data/settlements.txt";
    private const string OutlinePath = "res://data/outline.txt";
    private const float MapAspect = 2.55f;

    private GeoSettlement[] _settlements = Array.Empty<GeoSettlement>();
    /// <summary>
    /// File names by index, kept so that a rename can be undone and a blank name can fall back to
    /// them.
    /// </summary>
    private string[] _originalNames = Array.Empty<string>();
    private int[] _parents = Array.Empty<int>();
    private int[] _importance = Array.Empty<int>();
    private readonly Dictionary<int, int> _indexById = new();
    /// <summary>
    /// Overrides are keyed by settlement id, not index, so they can be exported and reapplied after
    /// a reload; the dictionary holds only names that differ from the file.
    /// </summary>
    private readonly Dictionary<int, string> _customNames = new();
    private readonly List<Vector2[]> _outline = new();

    public int Count => _settlements.Length;
    public IReadOnlyList<GeoSettlement> Settlements => _settlements;
    public IReadOnlyList<Vector2[]> Outline => _outline;
    /// <summary>
    /// Returns a copy, so callers can't change the overrides behind the settlement array.
    /// </summary>
    public Dictionary<int, string> CustomNames => new(_customNames);

    public void Load()
    {
        // Each row needs six fields: id, name, latitude, longitude, population and feature code.
        // Numbers are parsed with the invariant culture, so a malformed field throws here.
        var rows = ReadRows(SettlementsPath)
            .Select(fields => (Id: int.Parse(fields[0], CultureInfo.InvariantCulture), Name: fields[1],
                Lat: double.Parse(fields[2], CultureInfo.InvariantCulture), Lon: double.Parse(fields[3], CultureInfo.InvariantCulture),
                Population: int.Parse(fields[4], CultureInfo.InvariantCulture), Code: fields[5]))
            .ToList();
        // Each outline line is one polygon of space-separated lon,lat pairs.
        var polygons = ReadRows(OutlinePath, ' ')
            .Select(points => points.Select(point => point.Split(','))
                .Select(pair => (Lon: double.Parse(pair[0], CultureInfo.InvariantCulture), Lat: double.Parse(pair[1], CultureInfo.InvariantCulture)))
                .ToArray())
            .ToList();

        // Equirectangular projection scaled by the mean latitude, fitted into the padded 2.55:1 map square.
        var all = polygons.SelectMany(points => points).Concat(rows.Select(row => (row.Lon, row.Lat))).ToList();
        // Bounds cover outline points and settlements together; Min and Max need at least one
        // point in all.
        double minLon = all.Min(point => point.Lon), maxLon = all.Max(point => point.Lon);
        double minLat = all.Min(point => point.Lat), maxLat = all.Max(point => point.Lat);
        double xScale = Math.Cos((minLat + maxLat) * 0.5 * Math.PI / 180.0);
        double width = (maxLon - minLon) * xScale, height = maxLat - minLat;
        // Example: lon 30..60 and lat 50..60 give xScale = cos 55° ≈ 0.574, width ≈ 17.2 and
        // height 10. height × 2.55 = 25.5 is larger, so span = 25.5 × 1.06 ≈ 27.0 and spanY ≈
        // 10.6.
        double span = Math.Max(width, height * MapAspect) * 1.06;
        double spanY = span / MapAspect;
        // Continuing the example, left ≈ 17.2 − (27.0 − 17.2)/2 ≈ 12.3 and top ≈ 60.3, which
        // centres the data; the point lon 30, lat 60 maps to about (0.18, 0.03).
        double left = minLon * xScale - (span - width) * 0.5, top = maxLat + (spanY - height) * 0.5;
        // Both axes land in 0..1 across the padded frame; y grows southward because it is measured
        // down from top.
        Vector2 Project(double lon, double lat) =>
            new((float)((lon * xScale - left) / span), (float)((top - lat) / spanY));

        _settlements = rows.Select(row => new GeoSettlement(row.Id, row.Name, Project(row.Lon, row.Lat), row.Population,
                GetTier(row.Code, row.Population), GetKind(row.Code, row.Population)))
            .ToArray();
        _originalNames = rows.Select(row => row.Name).ToArray();
        _outline.Clear();
        _outline.AddRange(polygons.Select(points => points.Select(point => Project(point.Lon, point.Lat)).ToArray()));
        _indexById.Clear();
        // With duplicate ids the later row wins.
        for (int index = 0; index < _settlements.Length; index++)
            _indexById[_settlements[index].Id] = index;
        // OrderBy is stable, so settlements with equal tier and population keep their file order.
        _importance = Enumerable.Range(0, _settlements.Length)
            .OrderByDescending(index => _settlements[index].Tier)
            .ThenByDescending(index => _settlements[index].Population)
            .ToArray();
        // Needs the positions and kinds set above.
        _parents = BuildSpanningTree();
        _customNames.Clear();
    }

    /// <summary>
    /// Walks settlements in importance order and stops at max, so a crowded view keeps the highest
    /// tiers and biggest populations. bounds is in the same 0..1 map coordinates as Position.
    /// </summary>
    public List<int> QueryVisible(Rect2 bounds, int minimumTier, int max)
    {
        var result = new List<int>();
        foreach (int index in _importance)
        {
            if (result.Count >= max) break;
            if (_settlements[index].Tier >= minimumTier && bounds.HasPoint(_settlements[index].Position))
                result.Add(index);
        }
        return result;
    }

    /// <summary>
    /// Returns −1 for an out-of-range index and for the tree root.
    /// </summary>
    public int GetParentIndex(int index) => index >= 0 && index < _parents.Length ? _parents[index] : -1;

    /// <summary>
    /// Id 0 always yields −1, even if a row carries it.
    /// </summary>
    public int IndexFromId(int id) => id != 0 && _indexById.TryGetValue(id, out int index) ? index : -1;

    /// <summary>
    /// Case-insensitive search over current names, ranking an exact match 0, a prefix 1 and a
    /// substring 2, with non-matches dropped. The stable sort keeps importance order inside each
    /// rank. A blank query or a non-positive limit returns an empty list.
    /// </summary>
    public List<int> FindByName(string name, int limit = 10)
    {
        string query = (name ?? string.Empty).Trim().ToLowerInvariant();
        if (query.Length == 0 || limit <= 0) return new List<int>();
        return _importance
            .Select(index => (Index: index, Name: _settlements[index].Name.ToLowerInvariant()))
            .Select(entry => (entry.Index, Rank: entry.Name == query ? 0 : entry.Name.StartsWith(query, StringComparison.Ordinal) ? 1 : entry.Name.Contains(query, StringComparison.Ordinal) ? 2 : 3))
            .Where(entry => entry.Rank < 3)
            .OrderBy(entry => entry.Rank)
            .Take(limit)
            .Select(entry => entry.Index)
            .ToList();
    }

    public string GetOriginalName(int index) => index >= 0 && index < _originalNames.Length ? _originalNames[index] : string.Empty;

    /// <summary>
    /// Blank names and names equal to the file name drop the override. The record copy made by with
    /// replaces the array slot, so Settlements shows the new name at once. Out-of-range indices are
    /// ignored.
    /// </summary>
    public void SetCustomName(int index, string name)
    {
        if (index < 0 || index >= _settlements.Length) return;
        string original = _originalNames[index];
        string value = string.IsNullOrWhiteSpace(name) ? original : name.Trim();
        if (value == original) _customNames.Remove(_settlements[index].Id);
        else _customNames[_settlements[index].Id] = value;
        _settlements[index] = _settlements[index] with { Name = value };
    }

    public void ResetSettlementName(int index) => SetCustomName(index, string.Empty);

    public void ResetCustomNames()
    {
        // Keys are copied first because each reset removes an entry from the dictionary being
        // walked.
        foreach (int id in _customNames.Keys.ToList())
            ResetSettlementName(IndexFromId(id));
    }

    public void ApplyCustomNames(Dictionary<int, string>? names)
    {
        // Resetting first makes ids absent from names fall back to their file names; ids not in
        // the database are skipped.
        ResetCustomNames();
        if (names is null) return;
        foreach (var (id, name) in names)
        {
            int index = IndexFromId(id);
            if (index >= 0) SetCustomName(index, name ?? string.Empty);
        }
    }

    public static string KindName(SettlementKind kind) => kind switch
    {
        SettlementKind.Capital => "Столичный город",
        SettlementKind.AdministrativeCenter => "Региональный центр",
        SettlementKind.City => "Город",
        SettlementKind.Town => "Городок",
        _ => "Посёлок"
    };

    /// <summary>
    /// Groups thousands with spaces: 1234567 becomes 1 234 567.
    /// </summary>
    public static string FormatPopulation(int population) =>
        population.ToString("#,0", new NumberFormatInfo { NumberGroupSeparator = " " });

    private static IEnumerable<string[]> ReadRows(string path, char separator = '\t')
    {
        // FileAccess.Open returns null when the file can't be opened. The error is then logged and
        // no rows come back, which leaves Load with no points.
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (file is null)
        {
            GD.PushError($"Не удалось открыть {path}");
            return Array.Empty<string[]>();
        }
        // Lines are trimmed, which also drops a trailing carriage return. Empty lines vanish and
        // lines starting with # are skipped. All text is read before the using disposes the file.
        return file.GetAsText()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line => line.Split(separator))
            .ToList();
    }

    /// <summary>
    /// The PPLC code forces tier 5; otherwise population picks the tier, e.g. 250 000 gives 3 and
    /// 19 999 gives 0.
    /// </summary>
    private static byte GetTier(string code, int population) =>
        (byte)(code == "PPLC" ? 5 : population switch
        {
            >= 1_000_000 => 5,
            >= 300_000 => 4,
            >= 100_000 => 3,
            >= 50_000 => 2,
            >= 20_000 => 1,
            _ => 0
        });

    /// <summary>
    /// Kind thresholds differ from the tier ones: 10 000 already makes a Town, while tier 1 starts
    /// at 20 000.
    /// </summary>
    private static SettlementKind GetKind(string code, int population) =>
        code == "PPLC" ? SettlementKind.Capital
        : code == "PPLA" ? SettlementKind.AdministrativeCenter
        : population >= 100_000 ? SettlementKind.City
        : population >= 10_000 ? SettlementKind.Town
        : SettlementKind.Village;

    // Minimum spanning tree over map positions (Prim), rooted at the capital: every edge is a short local link.
    private int[] BuildSpanningTree()
    {
        int count = _settlements.Length;
        var parents = Enumerable.Repeat(-1, count).ToArray();
        if (count == 0) return parents;
        // best holds each outside settlement's smallest squared distance to the tree so far;
        // squared distances keep the same order without a square root.
        var best = Enumerable.Repeat(float.MaxValue, count).ToArray();
        var inTree = new bool[count];
        // Starts from the first capital, or from index 0 when none exists, because FindIndex
        // returns −1.
        int current = Math.Max(0, Array.FindIndex(_settlements, settlement => settlement.Kind == SettlementKind.Capital));
        for (int added = 0; added < count; added++)
        {
            inTree[current] = true;
            int next = -1;
            for (int index = 0; index < count; index++)
            {
                if (inTree[index]) continue;
                // Only the newest member needs checking, since distances to older members were
                // folded into best in earlier passes.
                float distance = _settlements[index].Position.DistanceSquaredTo(_settlements[current].Position);
                if (distance < best[index])
                {
                    best[index] = distance;
                    parents[index] = current;
                }
                // The next settlement is chosen in the same pass, after its best was updated,
                // which makes the whole build O(n²).
                if (next < 0 || best[index] < best[next]) next = index;
            }
            // next stays −1 only when every settlement is in the tree; the root keeps parent −1.
            if (next < 0) break;
            current = next;
        }
        return parents;
    }
}

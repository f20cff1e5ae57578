using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evergreen.Core;

/// <summary>What Evergreen writes out to keep or to take to another PC: CSV files, and app lists in
/// winget's own export format, which "winget import" reads too.</summary>
public static class Export
{
    public static int Installed(IEnumerable<AppInfo> apps, string file) => Csv(file,
        ["Name", "Publisher", "Id", "Version", "Available", "Source", "Installed on"],
        apps.Select(a => new[]
        {
            a.Name, a.Publisher, a.Id, a.UnknownVersion ? "Unknown" : a.Installed, a.HasUpdate ? a.Available : "", a.Source,
            a.InstalledOn == 0 ? "" : Fmt.Local(a.InstalledOn).ToString("yyyy-MM-dd"),
        }));

    public static int History(IEnumerable<HistoryRow> rows, string file) => Csv(file,
        ["Date", "App", "Id", "Source", "Kind", "From", "To", "Result", "As administrator", "Automatic", "Message", "Codes"],
        rows.Select(r => new[]
        {
            Fmt.Local(r.Ts).ToString("yyyy-MM-dd HH:mm"), r.Name, r.PackageId, r.Source, r.Kind, r.FromVersion, r.ToVersion, r.Result,
            r.Elevated ? "yes" : "no", r.Auto ? "yes" : "no", r.Message, Errors.Codes(r.Code, r.InstallerCode),
        }));

    /// <summary>A header, then one row each, every field quoted. Returns the number of rows.</summary>
    private static int Csv(string file, string[] header, IEnumerable<string[]> rows)
    {
        static string Line(IEnumerable<string> fields) => string.Join(",", fields.Select(f => "\"" + f.Replace("\"", "\"\"") + "\""));
        var text = new StringBuilder().AppendLine(Line(header));
        var count = 0;
        foreach (var row in rows)
        {
            text.AppendLine(Line(row));
            count++;
        }
        // With the byte order mark Excel reads names with accents right.
        File.WriteAllText(file, text.ToString(), new UTF8Encoding(true));
        return count;
    }

    /// <summary>The apps that winget manages, by catalogue. Returns how many were written.</summary>
    public static int AppList(Snapshot snapshot, string file)
    {
        var count = 0;
        var sources = new JsonArray();
        foreach (var group in snapshot.Apps.Where(a => a.Tracked && a.Source != "").GroupBy(a => a.Source))
        {
            var source = snapshot.Sources.FirstOrDefault(s => s.Name == group.Key) ?? new SourceInfo { Name = group.Key };
            var packages = new JsonArray();
            foreach (var id in group.Select(a => a.Id).Distinct())
            {
                packages.Add(new JsonObject { ["PackageIdentifier"] = id });
                count++;
            }
            sources.Add(new JsonObject
            {
                ["Packages"] = packages,
                ["SourceDetails"] = new JsonObject
                {
                    ["Argument"] = source.Argument, ["Identifier"] = source.Identifier, ["Name"] = source.Name, ["Type"] = source.Type,
                },
            });
        }
        var list = new JsonObject
        {
            ["$schema"] = "https://aka.ms/winget-packages.schema.2.0.json",
            ["CreationDate"] = DateTimeOffset.Now.ToString("o"),
            ["Sources"] = sources,
            ["WinGetVersion"] = snapshot.WingetVersion,
        };
        File.WriteAllText(file, list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return count;
    }

    /// <summary>The listed apps that this PC lacks, and how many apps the list holds. A file that is no
    /// such list throws.</summary>
    public static (List<AppInfo> Missing, int InList) ReadAppList(string file, Snapshot snapshot)
    {
        var sources = JsonNode.Parse(File.ReadAllText(file))?["Sources"] as JsonArray
            ?? throw new InvalidDataException("It has no list of sources.");
        var have = snapshot.Apps.Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = new List<AppInfo>();
        var inList = 0;
        foreach (var source in sources)
        {
            var name = (string?)source?["SourceDetails"]?["Name"] ?? "";
            foreach (var package in source?["Packages"] as JsonArray ?? new JsonArray())
            {
                var id = (string?)package?["PackageIdentifier"] ?? throw new InvalidDataException("A package in it has no identifier.");
                inList++;
                // Adding to the set also keeps an app listed twice from being installed twice.
                if (have.Add(id)) missing.Add(new AppInfo { Id = id, Name = id, Source = name, Available = (string?)package?["Version"] ?? "" });
            }
        }
        return (missing, inList);
    }
}

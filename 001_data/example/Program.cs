// Example: prepares a lead store (the path given, or a new file in the temp folder),
// upserts two leads, then the same lead again, and prints the latest leads.
using Evtavan.BidRadar.Core.Models;
using Evtavan.BidRadar.Data.Repositories;

var dbPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), $"bidradar-example-{Guid.NewGuid():N}.db");
var repo = new LeadRepository(dbPath);

await repo.UpsertManyAsync([
    new ProjectLead { Source = "Permits", Name = "Roof replacement", Address = "12 Oak St", Valuation = 18000,
                      Stage = "Applied", SeenUtc = DateTime.UtcNow.AddHours(-2), SourceUrl = "https://gis.example/permits/query?f=json" },
    new ProjectLead { Source = "Permits", Name = "Deck addition", Address = "40 Elm Ave", Valuation = 9500,
                      Stage = "Applied", SeenUtc = DateTime.UtcNow.AddHours(-1) },
]);

// The same lead seen again later, now issued: it updates the first row instead of adding one
await repo.UpsertManyAsync([
    new ProjectLead { Source = "Permits", Name = "Roof replacement", Address = "12 Oak St", Valuation = 21000,
                      Stage = "Issued", SeenUtc = DateTime.UtcNow, SourceUrl = "https://gis.example/permits/query?f=json" },
]);

Console.WriteLine($"Database: {dbPath}");
Console.WriteLine($"{await repo.CountAllAsync()} leads (3 upserted, the duplicate merged):");
foreach (var l in await repo.GetLatestAsync(10))
    Console.WriteLine($"  {l.Name,-17} {l.Address,-11} {l.Valuation,7:N0}  {l.Stage,-8} {l.SourceUrl ?? "-"}");

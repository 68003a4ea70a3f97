// Stand-in for the backend server: loads seed.json into the store.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Shared.Common.Entities;

namespace ApiServer.Data;

/// <summary>
/// Reads seed.json (// comments allowed): <c>{ "EntityClassName": [ { flat row }, ... ], ... }</c>. Rows are flat (foreign-key ids, no nested
/// objects). A field that names a shadow property (a collection's foreign key such as DocumentLine.DocumentId, or a
/// stand-in fact such as Location.HasStock) is set on it; a field the entity does not have (yet) is skipped.
/// </summary>
public static class SeedLoader
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public static void Load(StandInDbContext db, string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        foreach (var (table, rows) in root)
        {
            var type = typeof(Document).Assembly.GetType("Shared.Common.Entities." + table)
                ?? typeof(SeedLoader).Assembly.GetType("ApiServer.Data." + table)
                ?? throw new InvalidOperationException($"seed.json: unknown entity {table}");
            var entityType = db.Model.FindEntityType(type)!;
            foreach (var row in rows!.AsArray())
            {
                var entity = row.Deserialize(type, Options)!;
                var entry = db.Add(entity);
                foreach (var (field, value) in row!.AsObject())
                {
                    var property = entityType.FindProperty(field);
                    if (property != null && property.IsShadowProperty())
                    {
                        entry.Property(field).CurrentValue = value.Deserialize(property.ClrType, Options);
                    }
                }
            }
        }
        db.SaveChanges();
        db.ChangeTracker.Clear();
    }
}

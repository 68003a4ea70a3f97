// Stand-in for the backend server: stores an entity graph received from a client.
using System.Collections;
using ApiServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace ApiServer.Services;

/// <summary>
/// Inserts or replaces one saved entity. Its collections are its parts (a document's lines and their allocations)
/// and are stored with it; a reference is another row: the foreign key takes the referenced row's id, and a
/// referenced row that is not stored yet (a new lot or pallet) is inserted first. An update replaces the stored
/// entity and all its parts. Every write sends the entity events.
/// </summary>
public class EntityWriter(StandInDbContext db, EntityEvents events)
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Saves <paramref name="entity"/>; <paramref name="beforeAdd"/> gets the stored version (null for a new one) and
    /// the entity with its foreign keys set, just before it is stored. Returns the id.
    /// </summary>
    public async Task<Guid> SaveAsync<T>(T entity, Func<T?, T, Task>? beforeAdd = null) where T : class
    {
        var added = new List<object>();
        T? stored;
        await Gate.WaitAsync();
        try
        {
            stored = GetId(entity) is Guid oldId ? await LoadWithPartsAsync<T>(oldId) : null;
            if (stored != null)
            {
                RemoveWithParts(stored);
                await db.SaveChangesAsync();
                db.ChangeTracker.Clear();
            }

            var shadowKeys = new List<(object Entity, string Name, Guid? Value)>();
            Prepare(entity, added, shadowKeys);
            if (beforeAdd != null)
            {
                await beforeAdd(stored, entity);
            }
            db.AddRange(added);
            db.Add(entity);
            foreach (var (owner, name, value) in shadowKeys)
            {
                db.Entry(owner).Property(name).CurrentValue = value;
            }
            await db.SaveChangesAsync();
            db.ChangeTracker.Clear();
        }
        finally
        {
            Gate.Release();
        }

        var id = GetId(entity)!.Value;
        await events.SavedAsync(entity, id, stored != null);
        foreach (var row in added)
        {
            await events.SavedAsync(row, GetId(row)!.Value, false);
        }
        return id;
    }

    public static Guid? GetId(object entity) => (Guid?)entity.GetType().GetProperty("Id")!.GetValue(entity);

    /// <summary>Gives the graph ids, turns references into foreign keys and collects the referenced rows to insert.</summary>
    private void Prepare(object entity, List<object> added, List<(object, string, Guid?)> shadowKeys)
    {
        if (GetId(entity) == null)
        {
            entity.GetType().GetProperty("Id")!.SetValue(entity, Guid.NewGuid());
        }

        foreach (var navigation in db.Model.FindEntityType(entity.GetType())!.GetNavigations())
        {
            var value = navigation.PropertyInfo!.GetValue(entity);
            if (value == null)
            {
                continue;
            }
            if (navigation.IsCollection)
            {
                foreach (var part in (IEnumerable)value)
                {
                    Prepare(part, added, shadowKeys);
                }
                continue;
            }

            var targetId = GetId(value);
            if (targetId == null || !Exists(value.GetType(), targetId.Value))
            {
                Prepare(value, added, shadowKeys);
                added.Add(value);
                targetId = GetId(value);
            }
            if (navigation.IsOnDependent)
            {
                var foreignKey = navigation.ForeignKey.Properties[0];
                if (foreignKey.PropertyInfo != null)
                {
                    foreignKey.PropertyInfo.SetValue(entity, targetId);
                }
                else
                {
                    shadowKeys.Add((entity, foreignKey.Name, targetId));
                }
            }
            navigation.PropertyInfo.SetValue(entity, null);
        }
    }

    private bool Exists(Type type, Guid id)
    {
        var found = db.Find(type, id);
        if (found != null)
        {
            db.Entry(found).State = EntityState.Detached;
        }
        return found != null;
    }

    private async Task<T?> LoadWithPartsAsync<T>(Guid id) where T : class
    {
        IQueryable<T> query = db.Set<T>();
        foreach (var path in PartPaths(db.Model.FindEntityType(typeof(T))!, ""))
        {
            query = query.Include(path);
        }
        return await query.FirstOrDefaultAsync(e => EF.Property<Guid?>(e, "Id") == id);
    }

    private static IEnumerable<string> PartPaths(IEntityType type, string prefix)
    {
        foreach (var navigation in type.GetNavigations().Where(n => n.IsCollection))
        {
            var path = prefix + navigation.Name;
            yield return path;
            foreach (var deeper in PartPaths(navigation.TargetEntityType, path + "."))
            {
                yield return deeper;
            }
        }
    }

    private void RemoveWithParts(object entity)
    {
        foreach (var navigation in db.Model.FindEntityType(entity.GetType())!.GetNavigations().Where(n => n.IsCollection))
        {
            foreach (var part in ((IEnumerable)navigation.PropertyInfo!.GetValue(entity)!).Cast<object>().ToList())
            {
                RemoveWithParts(part);
            }
        }
        db.Remove(entity);
    }
}

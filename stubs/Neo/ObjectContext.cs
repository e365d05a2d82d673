// Stand-in for the Neo object-relational mapper: the unit of work. It caches the entities it has read or
// created and writes inserts, updates and deletes to the store on SaveChanges; until then no other context
// sees them. A cached entity with no pending change is read again from the store when it is found or fetched.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Neo.Core
{
    public class ObjectContext : IDisposable
    {
        private readonly Store store;

        private readonly Dictionary<string, EntityObject> cache = new Dictionary<string, EntityObject>();

        private readonly List<EntityObject> pending = new List<EntityObject>();

        private readonly Dictionary<string, int> unloadedTables = new Dictionary<string, int>();

        public ObjectContext(string server, string database)
        {
            store = Store.Open(server, database);
        }

        public static EntityMapFactory EntityMapFactory
        {
            get { return new EntityMapFactory(); }
        }

        public bool HasChanges
        {
            get { return pending.Any(e => e.IsChanged || e.IsDeleted || e.IsCreated); }
        }

        public T CreateObject<T>() where T : EntityObject, new()
        {
            return CreateObject<T>(Guid.NewGuid());
        }

        /// <summary>Creates the entity with the key given.</summary>
        public T CreateObject<T>(Guid key) where T : EntityObject, new()
        {
            T entity = new T();
            entity.Context = this;
            entity.IsCreated = true;
            entity.Values[entity.KeyColumn] = key;
            entity.OnCreated();
            cache[CacheKey(entity.TableName, key)] = entity;
            Track(entity);
            return entity;
        }

        /// <summary>Writes every pending insert, update and delete to the store. The flag changes nothing here.</summary>
        public void SaveChanges(bool saveAll = true)
        {
            foreach (EntityObject entity in pending.ToList())
            {
                if (entity.IsDeleted)
                {
                    if (!entity.IsCreated)
                    {
                        store.Write(entity.TableName, entity.Key, null);
                    }
                    cache.Remove(CacheKey(entity.TableName, entity.Key));
                }
                else
                {
                    entity.OnSaving();
                    store.Write(entity.TableName, entity.Key, entity.Values);
                    entity.IsCreated = false;
                    entity.IsChanged = false;
                }
            }
            pending.Clear();
        }

        public void Dispose()
        {
            cache.Clear();
            pending.Clear();
        }

        internal void Track(EntityObject entity)
        {
            if (!pending.Contains(entity))
            {
                pending.Add(entity);
            }
        }

        internal void Unload(Type type, int change)
        {
            string table = ((EntityObject)Activator.CreateInstance(type)).TableName;
            int count;
            unloadedTables.TryGetValue(table, out count);
            unloadedTables[table] = count + change;
        }

        /// <summary>The row with that key: the cached entity while it has pending changes, else the stored row read into it or a new one.</summary>
        internal T Find<T>(string table, Guid key, Func<Dictionary<string, object>, T> instantiate) where T : EntityObject
        {
            EntityObject entity;
            if (cache.TryGetValue(CacheKey(table, key), out entity) && pending.Contains(entity) && !(IsUnloaded(table) && entity.IsCreated))
            {
                return entity.IsDeleted ? null : entity as T;
            }
            Dictionary<string, object> row = store.Row(table, key);
            return row == null ? null : Load(table, key, row, instantiate) as T;
        }

        /// <summary>All rows of a table as entities: the stored ones, and those created here and not yet saved.</summary>
        internal IEnumerable<T> All<T>(string table, string keyColumn, Func<Dictionary<string, object>, T> instantiate) where T : EntityObject
        {
            var seen = new HashSet<Guid>();
            foreach (Dictionary<string, object> row in store.Rows(table))
            {
                EntityObject entity = Load(table, (Guid)row[keyColumn], row, instantiate);
                seen.Add(entity.Key);
                if (!entity.IsDeleted && entity is T)
                {
                    yield return (T)entity;
                }
            }
            if (IsUnloaded(table))
            {
                yield break;
            }
            foreach (EntityObject entity in cache.Values.Where(e => e.TableName == table && e.IsCreated && !e.IsDeleted).ToList())
            {
                if (!seen.Contains(entity.Key) && entity is T)
                {
                    yield return (T)entity;
                }
            }
        }

        private EntityObject Load<T>(string table, Guid key, Dictionary<string, object> row, Func<Dictionary<string, object>, T> instantiate) where T : EntityObject
        {
            EntityObject entity;
            if (!cache.TryGetValue(CacheKey(table, key), out entity))
            {
                entity = instantiate(row);
                entity.Context = this;
                cache[CacheKey(table, key)] = entity;
            }
            else if (pending.Contains(entity))
            {
                return entity;
            }
            foreach (var column in row)
            {
                entity.Values[column.Key] = column.Value;
            }
            return entity;
        }

        private bool IsUnloaded(string table)
        {
            int count;
            return unloadedTables.TryGetValue(table, out count) && count > 0;
        }

        private static string CacheKey(string table, Guid key)
        {
            return table + "/" + key;
        }
    }

    public class EntityMapFactory
    {
        public IEntityObjectList<T> CreateEntityList<T>()
        {
            return new EntityObjectList<T>();
        }
    }
}

// Stand-in for the Neo object-relational mapper: the base of the generated entity factories.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Neo.Core
{
    public abstract class ObjectFactory<T> where T : EntityObject, new()
    {
        private static readonly T Prototype = new T();

        protected ObjectFactory(ObjectContext context)
        {
            Context = context;
        }

        protected ObjectContext Context { get; private set; }

        public T FindObject(Guid primaryKey)
        {
            return Context.Find(Prototype.TableName, primaryKey, Instantiate);
        }

        /// <summary>Finds by the values of the primary key; a key given as text is read as a Guid.</summary>
        public T FindObject(object[] primaryKeyValues)
        {
            object key = primaryKeyValues[0];
            return FindObject(key is Guid ? (Guid)key : new Guid(key.ToString()));
        }

        public T FindFirst(string qualifierFormat, params object[] args)
        {
            return Find(qualifierFormat, args).FirstOrDefault();
        }

        public IEntityObjectList<T> Find(string qualifierFormat, params object[] args)
        {
            Qualifier qualifier = Qualifier.Parse(qualifierFormat, args);
            return new EntityObjectList<T>(All().Where(qualifier.Matches));
        }

        public T CreateObject()
        {
            return Context.CreateObject<T>();
        }

        public T CreateObject(Guid primaryKey)
        {
            return Context.CreateObject<T>(primaryKey);
        }

        /// <summary>Runs one of the database's stored queries; a factory overrides it for the queries it has.</summary>
        public virtual IEntityObjectList<T> FetchEntityList(string queryName, params object[] args)
        {
            throw new ArgumentException("Unknown stored query " + queryName);
        }

        internal IEnumerable<T> All()
        {
            return Context.All(Prototype.TableName, Prototype.KeyColumn, Instantiate);
        }

        /// <summary>The entity object for a stored row; a factory of several entity classes picks one by the row.</summary>
        protected virtual T Instantiate(Dictionary<string, object> row)
        {
            return new T();
        }
    }
}

namespace Neo.Core
{
    /// <summary>The factory of an entity class that has no generated factory of its own.</summary>
    internal class EntityFactory<T> : ObjectFactory<T> where T : EntityObject, new()
    {
        public EntityFactory(ObjectContext context) : base(context)
        {
        }
    }
}

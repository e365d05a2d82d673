// Stand-in for the Neo object-relational mapper: the base of every entity, a row of column values by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Neo.Core
{
    public abstract class EntityObject
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        protected EntityObject(string tableName, string keyColumn)
        {
            TableName = tableName;
            KeyColumn = keyColumn;
        }

        internal string TableName { get; private set; }

        internal string KeyColumn { get; private set; }

        internal Guid Key
        {
            get { return GetValue<Guid>(KeyColumn); }
        }

        internal bool IsChanged { get; set; }

        internal bool IsDeleted { get; private set; }

        public ObjectContext Context { get; internal set; }

        /// <summary>True until the new row has been saved.</summary>
        public bool IsCreated { get; internal set; }

        public bool IsDBNullValue(string columnName)
        {
            object value;
            return !Values.TryGetValue(columnName, out value) || value == null;
        }

        public void Delete()
        {
            IsDeleted = true;
            if (Context != null)
            {
                Context.Track(this);
            }
        }

        public void SetChanged(bool changed)
        {
            IsChanged = changed;
            if (changed && Context != null)
            {
                Context.Track(this);
            }
        }

        /// <summary>The column value converted to T; default(T) when the column is null.</summary>
        protected T GetValue<T>(string columnName)
        {
            object value;
            if (!Values.TryGetValue(columnName, out value) || value == null)
            {
                return default(T);
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsInstanceOfType(value))
            {
                return (T)value;
            }
            if (type == typeof(Guid))
            {
                return (T)(object)new Guid(value.ToString());
            }
            if (type.IsEnum)
            {
                return (T)Enum.ToObject(type, value);
            }
            return (T)Convert.ChangeType(value, type);
        }

        protected void SetValue(string columnName, object value)
        {
            Values[columnName] = value;
            SetChanged(true);
        }

        /// <summary>The row of T whose key is the value of a foreign key; null for none.</summary>
        protected T GetRelated<T>(Guid key) where T : EntityObject, new()
        {
            return key == Guid.Empty ? null : new EntityFactory<T>(Context).FindObject(key);
        }

        /// <summary>The rows of T whose foreign key column holds the key given.</summary>
        protected IEntityObjectList<T> GetChildren<T>(string foreignKeyColumn, Guid key) where T : EntityObject, new()
        {
            return new EntityObjectList<T>(new EntityFactory<T>(Context).All().Where(e => key.Equals(e.GetPathValue(foreignKeyColumn))));
        }

        /// <summary>Called when the entity has been created in a context, before its first use.</summary>
        protected internal virtual void OnCreated()
        {
        }

        /// <summary>Called before an inserted or updated row is written to the store.</summary>
        protected internal virtual void OnSaving()
        {
        }

        /// <summary>
        /// The value a qualifier or sort sees for a path such as <c>Visit.PatientUid</c>: navigation properties
        /// up to the last step, then the column. A null column reads as the default of a non-nullable property
        /// of that name, as a NOT NULL column would.
        /// </summary>
        internal object GetPathValue(string path)
        {
            EntityObject entity = this;
            string[] steps = path.Split('.');
            for (int i = 0; i < steps.Length - 1; i++)
            {
                PropertyInfo navigation = entity.GetType().GetProperty(steps[i]);
                entity = navigation == null ? null : navigation.GetValue(entity, null) as EntityObject;
                if (entity == null)
                {
                    return null;
                }
            }
            string column = steps[steps.Length - 1];
            object value;
            if (entity.Values.TryGetValue(column, out value) && value != null)
            {
                return value;
            }
            PropertyInfo property = entity.GetType().GetProperty(column);
            if (property != null && property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
            {
                return Activator.CreateInstance(property.PropertyType);
            }
            return null;
        }
    }
}

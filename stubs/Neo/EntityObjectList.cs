// Stand-in for the Neo object-relational mapper: the typed entity lists that finders and fetches return.
using System;
using System.Collections.Generic;

namespace Neo.Core
{
    public enum SortDirection
    {
        Ascending = 0,
        Descending = 1,
        DESC = Descending
    }

    public interface IEntityObjectList<T> : IList<T>
    {
        void Sort(string propertyName, SortDirection direction);
    }

    public class EntityObjectList<T> : List<T>, IEntityObjectList<T>
    {
        public EntityObjectList()
        {
        }

        public EntityObjectList(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>Sorts entities by the named column; nulls first.</summary>
        public void Sort(string propertyName, SortDirection direction)
        {
            int sign = direction == SortDirection.Descending ? -1 : 1;
            Sort((a, b) => sign * Qualifier.Compare(((EntityObject)(object)a).GetPathValue(propertyName), ((EntityObject)(object)b).GetPathValue(propertyName)));
        }
    }
}

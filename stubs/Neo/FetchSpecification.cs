// Stand-in for the Neo object-relational mapper: a typed query, a qualifier and an optional limit.
using System.Linq;

namespace Neo.Core
{
    public class FetchSpecification<T> where T : EntityObject, new()
    {
        private readonly ObjectContext context;

        public FetchSpecification(ObjectContext context)
        {
            this.context = context;
        }

        public Qualifier Qualifier { get; set; }

        /// <summary>The most rows to return; 0 for all.</summary>
        public int FetchLimit { get; set; }

        /// <summary>The matching rows. The flag is accepted for the callers that pass it; the store has nothing it changes.</summary>
        public IEntityObjectList<T> GetObjects(bool refresh = false)
        {
            var rows = new EntityFactory<T>(context).All().Where(e => Qualifier == null || Qualifier.Matches(e));
            return new EntityObjectList<T>(FetchLimit > 0 ? rows.Take(FetchLimit) : rows);
        }
    }
}

// Stand-in for the Neo object-relational mapper: a scope in which lookups of the given entity types see only
// the store: objects created in the context and not yet saved are left out (stored rows are read again, as by
// every lookup).
using System;

namespace Neo.Core.Util
{
    public class ObjectContextUnloadType : IDisposable
    {
        private readonly ObjectContext context;

        private readonly Type[] entityTypes;

        public ObjectContextUnloadType(ObjectContext context, params Type[] entityTypes)
        {
            this.context = context;
            this.entityTypes = entityTypes;
            foreach (Type type in entityTypes)
            {
                context.Unload(type, 1);
            }
        }

        public void Dispose()
        {
            foreach (Type type in entityTypes)
            {
                context.Unload(type, -1);
            }
        }
    }
}

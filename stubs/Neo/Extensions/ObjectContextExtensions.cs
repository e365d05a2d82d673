// Stand-in for the Neo object-relational mapper: the in-memory store keeps no audit trail of saves, so a
// context without auditing is the context itself.
using Neo.Core;

namespace Neo.Extensions
{
    public static class ObjectContextExtensions
    {
        public static ObjectContext NoAudit(this ObjectContext context)
        {
            return context;
        }
    }
}

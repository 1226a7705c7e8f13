/*
 * Declares a generic callback that turns an ODBC reader, plus a caller-supplied object, into a
 * result.
 */
using System.Data.Odbc;

namespace AfwPubSubService.Helpers
{
    internal delegate T OnQueryResult<T>(OdbcDataReader DBreader, object UserObject);
}

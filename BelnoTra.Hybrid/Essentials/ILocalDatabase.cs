/*
 * Local database contract: existence check, re-creating and closing the connection, schema
 * version, explicit transactions, and running a QueryObject to get an int, a scalar as text, a
 * list or a single object.
 */
using System.Collections.Generic;

namespace BelnoTra.Hybrid.Essentials
{
    public interface ILocalDatabase
    {
        bool IsLocalDatabaseExisted();
        void ReInitInstance();
        void Disconnect();
        int GetDatabaseVersion();
        bool HasConnection();
        bool HasTransaction();
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        int ExecuteNonQuery(QueryObject query);
        string ExecuteScalar(QueryObject query);
        List<object> GetList(QueryObject query);
        object GetOne(QueryObject query);
    }
}

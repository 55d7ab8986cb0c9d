/*
 * Declares the stored-procedure gateway the controllers call; each member takes a procedure name
 * and optional Dapper DynamicParameters and returns one record, a sequence, a scalar, or nothing.
 */
using Dapper;
using System.Collections.Generic;

namespace WebApi.DataAccess.Data.Repository
{
    public interface ISP_Call
    {
        T OneRecord<T>(string procedureName, DynamicParameters param = null);
        IEnumerable<T> ReturnList<T>(string procedureName, DynamicParameters param = null, int storedProcedureOrText = 1);
        void ExecuteWithoutReturn(string procedureName, DynamicParameters param = null);
        T ExecuteReturnScaler<T>(string procedureName, DynamicParameters param = null);
    }
}

/*
 * Runs stored procedures through Dapper, and for ReturnList also plain SQL text, using the
 * connection object of the injected Entity Framework context instead of a separately created one.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace WebApi.DataAccess.Data.Repository
{
    public class SP_Call : ISP_Call
    {
        private readonly ApplicationDbContext _db;

        public SP_Call(ApplicationDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Each access asks the context for its connection, and Dapper opens it for the call when
        /// it is closed.
        /// </summary>
        private IDbConnection Connection => _db.Database.GetDbConnection();

        public T OneRecord<T>(string procedureName, DynamicParameters param = null)
        {
            // Yields default(T) when the procedure returns no rows.
            return Connection.Query<T>(procedureName, param, commandType: CommandType.StoredProcedure).FirstOrDefault();
        }

        public IEnumerable<T> ReturnList<T>(string procedureName, DynamicParameters param = null, int storedProcedureOrText = 1)
        {
            // Only a value of 1 selects stored-procedure mode; any other value sends procedureName
            // as raw SQL text.
            return Connection.Query<T>(procedureName, param, commandType: storedProcedureOrText == 1 ? CommandType.StoredProcedure : CommandType.Text).ToList();
        }

        public void ExecuteWithoutReturn(string procedureName, DynamicParameters param = null)
        {
            Connection.Execute(procedureName, param, commandType: CommandType.StoredProcedure);
        }

        public T ExecuteReturnScaler<T>(string procedureName, DynamicParameters param = null)
        {
            return Connection.ExecuteScalar<T>(procedureName, param, commandType: CommandType.StoredProcedure);
        }
    }
}

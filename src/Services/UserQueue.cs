/*
 * Queued invocable that runs the CheckCurrentDayAttendance stored procedure for the user and
 * tenant in its Payload. It writes the returned value and the user id to the console.
 */
using Coravel.Invocable;
using System;
using System.Threading.Tasks;
using Dapper;
using WebApi.DataAccess.Data.Repository;
using WebApi.DataAccess.StoredProcedure;

namespace WebApi.Services
{
    public class UserQueue : IInvocable, IInvocableWithPayload<Payload>
    {
        private ISP_Call _spCall;
        public Payload Payload { get; set; }

        public UserQueue(ISP_Call spCall)
        {
            _spCall = spCall;
        }

        public async Task Invoke()
        {
            int _user_id = Payload.user_id;
            int _tenant_id = Payload.tenant_id;
            var param = new DynamicParameters();
            // The date and time parameters each read DateTime.UtcNow separately, so they can
            // differ slightly.
            param.Add("checkin_date", DateTime.UtcNow);
            param.Add("checkin_time", DateTime.UtcNow);
            param.Add("user_id", _user_id);
            param.Add("tenant_id", _tenant_id);
            // This parameter is declared as the procedure's return value.
            param.Add("result", dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.ReturnValue);
            int val = _spCall.ExecuteReturnScaler<int>(SPName.CheckCurrentDayAttendance, param);

            Console.WriteLine("Sp Execute return {0} {1}", val, _user_id);
        }
    }
}

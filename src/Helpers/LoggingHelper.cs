/*
 * Writes one log row per addLog call, with user_id taken from the injected ActiveUser, and saves
 * it at once.
 */
using WebApi.DataAccess.Data;
using WebApi.Models.DataModels.Logging;
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Helpers
{
    public interface ILoggingHelper
    {
        void addLog(string controller, string action, string type, int entity_id, string notes);
    }

    public class LoggingHelper : ILoggingHelper
    {
        private readonly ApplicationDbContext _context;
        private readonly ActiveUser _activeUser;

        public LoggingHelper(ApplicationDbContext context, ActiveUser activeUser)
        {
            _context = context;
            _activeUser = activeUser;
        }

        public void addLog(string controller, string action, string type, int entity_id, string notes)
        {
            // SaveChanges on this shared context also writes any other changes that are pending in
            // it, not only this log row.
            _context.Logs.Add(new Logs { controller = controller, action = action, type = type, entity_id = entity_id, notes = notes, user_id = _activeUser.UserId });
            _context.SaveChanges();
        }
    }
}

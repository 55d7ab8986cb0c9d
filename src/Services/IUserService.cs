/*
 * Contract for looking up a User by integer id; Startup binds it to UserService per request scope.
 */
using WebApi.Models.DataModels.UserModels;

namespace WebApi.Services
{
    public interface IUserService
    {
        User GetById(int id);
    }
}

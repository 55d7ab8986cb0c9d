/*
 * Declares the users repository against its interface, with no members.
 */
namespace WebApi.DataAccess.Data.Repository
{
    public class UsersRepository : IUsersRepository
    {
    }
}

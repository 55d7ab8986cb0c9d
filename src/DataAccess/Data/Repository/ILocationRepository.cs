/*
 * Declares no members, so implementing it requires nothing.
 */
namespace WebApi.DataAccess.Data.Repository
{
    public interface ILocationRepository
    {
    }
}

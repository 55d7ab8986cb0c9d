/*
 * Implements ILocationRepository, which declares no members, and adds none.
 */
namespace WebApi.DataAccess.Data.Repository
{
    public class LocationRepository : ILocationRepository
    {
    }
}

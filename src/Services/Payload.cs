/*
 * Plain pair of user_id and tenant_id with no behaviour.
 */
namespace WebApi.Services
{
    public class Payload
    {
        public int user_id { get; set; }
        public int tenant_id { get; set; }
    }
}

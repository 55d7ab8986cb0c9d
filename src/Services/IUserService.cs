using WebApi.Models.DataModels.UserModels;

namespace WebApi.Services
{
    public interface IUserService
    {
        User Authenticate(string userEmail, string password);
        User GetById(int id);
        string encryptPassword(string password);
        string HashPassword(string salt, string password);
    }
}

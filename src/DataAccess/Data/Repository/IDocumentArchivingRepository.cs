/*
 * Declares one read listing users filtered by location, department, user and status strings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace WebApi.DataAccess.Data.Repository
{
    public interface IDocumentArchivingRepository
    {
        object GetListOfUsers(string _location, string _departments, string _users, string _user_status);
    }
}

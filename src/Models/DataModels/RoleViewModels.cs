/*
 * Read shapes for showing a role's permissions: a role holds modules, each module holds its
 * permissions, and each permission view merges the Permission flags with the role's grant values.
 */
using System.Collections.Generic;

namespace WebApi.Models.DataModels
{
    public class RoleDTO
    {
        public int id { get; set; }
        public int precedence { get; set; }
    }

    public class GetRolePermission
    {
        public int id { get; set; }
        public string role { get; set; }
        public string role_type { get; set; }
        public bool is_managerial { get; set; }
        /// <summary>
        /// Initialized to an empty list, so items can be added without a null check; Permissions
        /// below does the same.
        /// </summary>
        public List<Module_View> Modules { get; set; } = new List<Module_View>();
    }

    public class Module_View
    {
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Nullable here, although Module.sort_order is a plain int.
        /// </summary>
        public int? sort_order { get; set; }
        public List<Role_Permission_View> Permissions { get; set; } = new List<Role_Permission_View>();
    }

    public class Role_Permission_View
    {
        public int permission_id { get; set; }
        /// <summary>
        /// Nullable, so a permission can be listed without a Role_Permission row behind it, and the
        /// grant fields below can be null as well.
        /// </summary>
        public int? role_permission_id { get; set; }
        public string name { get; set; }
        public bool? create_view { get; set; }
        public bool? read_view { get; set; }
        public bool? update_view { get; set; }
        public bool? delete_view { get; set; }
        public bool? access_level_view { get; set; }
        public string access_level { get; set; }
        public bool? read { get; set; }
        public bool? create { get; set; }
        public bool? update { get; set; }
        public bool? delete { get; set; }
        /// <summary>
        /// Not initialized, unlike the lists above, so it is null until set.
        /// </summary>
        public List<int> custom_department_ids { get; set; }
    }
}

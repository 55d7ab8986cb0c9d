/*
 * Role-based access rows: roles, modules, the permissions each module offers, the grants a role
 * holds for each permission, and extra per-entity grants. Permission carries create_view,
 * read_view, update_view, delete_view and access_level_view flags, and Role_Permission carries the
 * role's create, read, update, delete and access_level values, joined on permission_id.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels
{
    public class Role
    {
        [Key]
        public int id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// An integer rank; RoleDTO carries only id and this value.
        /// </summary>
        public int precedence { get; set; }
        public string role_type { get; set; }
        public bool is_managerial { get; set; }
        /// <summary>
        /// tenant_id appears on both Role and Role_Permission, so a role's grants can be filtered
        /// by tenant without reading Role.
        /// </summary>
        public int tenant_id { get; set; }
        public bool is_deleted { get; set; }
    }

    public class Module
    {
        [Key]
        public int id { get; set; }
        public string name { get; set; }
        public int sort_order { get; set; }
    }

    public class Permission
    {
        [Key]
        public int id { get; set; }
        public int module_id { get; set; }
        public string name { get; set; }
        public bool create_view { get; set; }
        public bool read_view { get; set; }
        public bool update_view { get; set; }
        public bool delete_view { get; set; }
        public bool access_level_view { get; set; }
    }

    public class Role_Permission
    {
        [Key]
        public int id { get; set; }
        public int role_id { get; set; }
        public int module_id { get; set; }
        public int permission_id { get; set; }
        public bool read { get; set; }
        public bool create { get; set; }
        public bool update { get; set; }
        public bool delete { get; set; }
        /// <summary>
        /// access_level is a string, not a bool like the four grants above it.
        /// </summary>
        public string access_level { get; set; }
        public int tenant_id { get; set; }
    }

    public class Role_Custom_Permission
    {
        [Key]
        public int id { get; set; }
        public int role_id { get; set; }
        public int permission_id { get; set; }
        /// <summary>
        /// Pairs a role and a permission with one entity_id; several entities take several rows.
        /// </summary>
        public int entity_id { get; set; }
    }
}

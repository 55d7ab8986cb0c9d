/*
 * Archive entities: per-user folders with a category and a path, files with a name, date, type id
 * and folder id, and the document type list. Each has a soft-delete flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebApi.Models.DataModels.DocumentArchiving
{
    public class Document_Archiving_Folders
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string folder_name { get; set; }
        public string folder_category { get; set; }
        public string folder_path { get; set; }
        public bool is_deleted { get; set; }
    }

    public class Document_Archiving_Files
    {
        [Key]
        public int id { get; set; }
        public int user_id { get; set; }
        public string file_name { get; set; }
        public string document_name { get; set; }
        /// <summary>
        /// These are plain int columns, with no navigation properties.
        /// </summary>
        public int document_type_id { get; set; }
        public int document_folder_id { get; set; }
        public DateTime document_date { get; set; }
        public bool is_deleted { get; set; }
    }

    public class Document_Types
    {
        [Key]
        public int id { get; set; }
        public string Type_name { get; set; }
        public bool is_deleted { get; set; }
    }
}

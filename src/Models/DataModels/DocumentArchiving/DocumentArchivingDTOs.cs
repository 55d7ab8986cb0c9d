/*
 * Request and response shapes for document archiving: listing and creating folders, listing files
 * with a type name, uploading a file, updating a file's metadata, and listing and creating
 * document types. These shapes carry entity columns but leave out is_deleted. In listings, the
 * file's id is named file_id.
 */
using System;
using WebApi.Models.ViewModels;

namespace WebApi.Models.DataModels.DocumentArchiving
{
    public class Document_Archiving_Folders_GetFolder
    {
        public int id { get; set; }
        public string folder_name { get; set; }
        public string folder_category { get; set; }
        public string folder_path { get; set; }
    }

    public class Document_Archiving_Folders_CreateDto
    {
        public int user_id { get; set; }
        public string folder_name { get; set; }
        public string folder_category { get; set; }
    }

    public class Document_Archiving_Files_GetFiles
    {
        public int file_id { get; set; }
        public string document_name { get; set; }
        public string file_name { get; set; }
        public int document_type_id { get; set; }
        /// <summary>
        /// Document_Types holds the type name as Type_name, while this listing names it
        /// document_type_name.
        /// </summary>
        public string document_type_name { get; set; }
        public DateTime document_date { get; set; }
        public int document_folder_id { get; set; }
        public int user_id { get; set; }
    }

    public class Document_Archiving_Files_CreateDTO
    {
        public int user_id { get; set; }
        public string document_name { get; set; }
        public int document_type_id { get; set; }
        public int document_folder_id { get; set; }
        /// <summary>
        /// The uploaded content travels in a property named folder, of type Base64FileDTO.
        /// </summary>
        public Base64FileDTO folder { get; set; }
    }

    public class Document_Archiving_Update
    {
        public string document_name { get; set; }
        public int document_type_id { get; set; }
    }

    public class Document_Types_Get
    {
        /// <summary>
        /// This is Id with a capital letter, while the entity uses id.
        /// </summary>
        public int Id { get; set; }
        public string Type_name { get; set; }
    }

    public class Documemt_Type_Create
    {
        public string Type_name { get; set; }
    }
}

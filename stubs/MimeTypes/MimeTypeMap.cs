// Stand-in for the MimeTypes.MimeTypeMap class, which no registry here serves.
// It hands the look-up on to the MimeTypesMap package.
using HeyRed.Mime;

namespace MimeTypes
{
    public static class MimeTypeMap
    {
        public static string GetExtension(string mimeType)
        {
            return "." + MimeTypesMap.GetExtension(mimeType);
        }
    }
}

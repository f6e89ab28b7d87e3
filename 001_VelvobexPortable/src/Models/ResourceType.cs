/*
 * Holds the fixed lower-case strings that identify resource types, plus two groupings of them.
 * Callers compare type strings against these with ==, so matches are exact and case-sensitive.
 */
namespace Velvobex.Portable.Models
{
    public static class ResourceType
    {
        public static string RootFolder { get { return "rootfolder"; } }
        public static string Backup { get { return "backup"; } }
        public static string Folder { get { return "folder"; } }
        public static string Code { get { return "code"; } }
        public static string Xaml { get { return "xaml"; } }
        public static string Html { get { return "html"; } }
        public static string Binary { get { return "binary"; } }
        public static string Image { get { return "image"; } }
        public static string Report { get { return "report"; } }
        public static string Dashboard { get { return "dashboard"; } }
        public static string StoredProcedure { get { return "sproc"; } }

        public static bool IsBinary(string type)
        {
            return type == Binary || type == Image;
        }

        /// <summary>
        /// Only code, xaml and html count here; sproc and the other types do not. ResourceNode
        /// relies on this to decide whether a node can expand.
        /// </summary>
        public static bool HasHistory(string type)
        {
            return type == Code || type == Xaml || type == Html;
        }
    }
}

/*
 * Models resources that sit under an optional parent, and views of them. ResourceStub carries a
 * resource's fields and derives a display name from its title and a file name from its path and
 * type string. ResourceNode wraps one stub for a tree listing and decides whether it can expand.
 * ReportStub adds an icon, and ResourceHistory is a versioned entry whose title shows its version
 * and date. Type strings are compared against the ResourceType constants.
 */
using Velvobex.Portable.Models;
using System;

namespace Velvobex.Portable.Models
{
    public class ResourceStub
    {
        public Guid ResourceId { get; set; }
        public Guid? ParentId { get; set; }
        public string Title { get; set; }
        public string Path { get; set; }
        public string Roles { get; set; }
        public string Type { get; set; }
        public Guid? CustomerId { get; set; }
        public bool IsSystem { get; set; }
        public DateTimeOffset Created { get; set; }
        public string Config { get; set; }
        /// <summary>
        /// Strips at most one suffix, checking .X, then .WP8, then .WinRT, and then removes every
        /// space. A null Title gives an empty string. Example: "My App.WP8" loses its last 4
        /// characters to become "My App", then "MyApp".
        /// </summary>
        public string FriendlyName
        {
            get
            {
                var title = this.Title ?? string.Empty;

                if (title.EndsWith(".X"))
                {
                    title = title.Substring(0, title.Length - 2);
                }
                else if (title.EndsWith(".WP8"))
                {
                    title = title.Substring(0, title.Length - 4);
                }
                else if (title.EndsWith(".WinRT"))
                {
                    title = title.Substring(0, title.Length - 6);
                }

                return title.Replace(" ", "");
            }
        }


        /// <summary>
        /// Virtual so that history entries can replace the plain title with a version and date
        /// label.
        /// </summary>
        public virtual string GetTitle()
        {
            return Title;
        }

        /// <summary>
        /// Appends the type's extension to Path, so a Path of "scripts/main" with type code gives
        /// "scripts/main.js". A null Path yields just the extension.
        /// </summary>
        public string GetFilePath()
        {
            return Path + GetExtension();
        }

        /// <summary>
        /// Matches on the type string are exact and case-sensitive. Report and dashboard share
        /// .rpt, and binary and image share .bin. Any other value, including null, rootfolder and
        /// backup, falls through to .txt.
        /// </summary>
        public string GetExtension()
        {
            if (this.Type == ResourceType.Folder) return string.Empty;
            if (this.Type == ResourceType.Code) return ".js";
            if (this.Type == ResourceType.StoredProcedure) return ".sql";
            if (this.Type == ResourceType.Html) return ".cshtml";
            if (this.Type == ResourceType.Xaml) return ".xaml";
            if (this.Type == ResourceType.Report) return ".rpt";
            if (this.Type == ResourceType.Dashboard) return ".rpt";
            if (this.Type == ResourceType.Binary || this.Type == ResourceType.Image) return ".bin";
            return ".txt";
        }
    }

    /// <summary>
    /// Read-only wrapper that exposes one resource as a tree node. The title is copied at
    /// construction, while the id and type are read from the wrapped stub on each access.
    /// </summary>
    public class ResourceNode
    {
        readonly ResourceStub resource;
        readonly string title;
        readonly bool _hasChildren;
        readonly bool isRoot;

        public ResourceNode(ResourceStub resource, bool isRoot, bool forceNoChildren, Guid allScriptId, Guid allUIId)
        {
            this.resource = resource;
            this.title = resource.Title;
            this.isRoot = isRoot;

            // A node can expand only if children are not forced off, it is not a history entry,
            // its type is folder or one with history (code, xaml, html), and its id matches
            // neither of the two ids passed in. Example: a code resource whose id equals
            // allScriptId gets false.
            this._hasChildren = !forceNoChildren && !(resource is ResourceHistory) && (resource.Type == ResourceType.Folder || ResourceType.HasHistory(resource.Type)) && resource.ResourceId != allScriptId && resource.ResourceId != allUIId;
        }

        public Guid id { get { return resource.ResourceId; } }
        public string text { get { return title; } }
        public bool children { get { return _hasChildren; } }
        /// <summary>
        /// Folders get the rootfolder icon when built with isRoot and the folder icon otherwise.
        /// Every other resource uses its raw type string as its icon.
        /// </summary>
        public string icon { get { return resource.Type == ResourceType.Folder ? isRoot ? ResourceType.RootFolder : ResourceType.Folder : resource.Type; } }
        public string state { get { return "closed"; } }

        /// <summary>
        /// History entries report the backup type and their own version. Other resources report
        /// their stored type and version 0.
        /// </summary>
        public string Type { get { return resource is ResourceHistory ? ResourceType.Backup : resource.Type; } }
        public int Version { get { return resource is ResourceHistory ? ((ResourceHistory)resource).Version : 0; } }
    }

    /// <summary>
    /// Adds only an icon string to the stub's fields.
    /// </summary>
    public class ReportStub : ResourceStub
    {
        public string Icon { get; set; }
    }

    public class ResourceHistory : Resource
    {
        public DateTime Date { get; set; }
        public int Version { get; set; }
        public override string GetTitle()
        {
            // Formats as the version, a bar, then the date as day, full month name, four-digit
            // year and 24-hour time. The month name follows the current culture.
            return string.Format("{0} | {1:dd-MMMM-yyyy HH:mm}", this.Version, this.Date);
        }
    }
}

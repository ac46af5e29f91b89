/*
 * Holds one installed mod's folder, workshop id, title and key state, and derives display text,
 * falling back to the folder name or a local label when fields are blank.
 */
using System;

namespace EltaVo.Functions
{
    public class InstalledModItem
    {
        public string FolderName { get; set; } = string.Empty;
        public string WorkshopId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public bool HasKeys { get; set; }

        public string StatusDisplay => HasKeys ? "Keys Verified" : "Active (No Key)";
        public string DisplayTitle => string.IsNullOrWhiteSpace(Title) || Title.Equals(FolderName.TrimStart('@'), StringComparison.OrdinalIgnoreCase) ? FolderName : $"{Title} ({FolderName})";
        public string DisplayWorkshopId => string.IsNullOrWhiteSpace(WorkshopId) ? "Local/Custom" : WorkshopId;
    }
}

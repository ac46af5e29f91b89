/*
 * View models for binding the forge screens. ForgeRecipeViewModel exposes a ForgeRecipe's fields
 * and adds prefixed display labels, and ToolchainItemViewModel holds one toolchain's install state
 * and derives its button text.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using EltaVo.Functions;

namespace EltaVo
{
    /// <summary>
    /// Every property reads through Recipe on each get, so assigning a new Recipe changes them all,
    /// but no change notification is raised.
    /// </summary>
    public class ForgeRecipeViewModel
    {
        public ForgeRecipe Recipe { get; set; } = new ForgeRecipe();
        public string Id => Recipe.Id;
        public string ShortName => Recipe.ShortName;
        public string FullName => Recipe.FullName;
        public string Category => Recipe.Category;
        public string EngineBadge => Recipe.EngineBadge;
        public string SetupReadinessBadge => Recipe.SetupReadinessBadge;
        public string ToolchainsSummary => Recipe.ToolchainsSummary;
        public string Description => Recipe.Description;
        public string UniverseLabel => $"Universe: {Recipe.Universe}";
        public string EntrypointLabel => $"Target: {Recipe.StartPath}";
        public string DefaultPortLabel => $"Default Port: {Recipe.DefaultPort}";
        public ImageSource? ImageSource { get; set; }
    }

    public class ToolchainItemViewModel
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public bool IsInstalled { get; set; }
        /// <summary>
        /// Installed toolchains show "Verified"; others offer a portable install.
        /// </summary>
        public string ActionLabel => IsInstalled ? "Verified" : "Install Portable";
    }
}

/*
 * Backs a WPF page that lists server-build recipes from a catalog, narrows them by category and
 * search text, shows toolchain install status, and opens a compiler window for a chosen recipe.
 * The constructor turns the catalog into view models once, and every later filter change rebuilds
 * the visible list from that cached set. Toolchain status is read again when the toolchain card
 * opens, after provisioning, and after the compiler dialog closes. Provisioning streams log lines
 * back to the UI through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EltaVo.Functions;
using EltaVo.Views;

namespace EltaVo
{
    public partial class ServerForgePage : Page
    {
        /// <summary>
        /// Filled once in LoadCatalog. ApplyFilter only narrows this list and never reloads the
        /// catalog.
        /// </summary>
        private List<ForgeRecipeViewModel> _allRecipes = new List<ForgeRecipeViewModel>();
        /// <summary>
        /// ApplyFilter treats this exact string, or an empty one, as no category filter.
        /// </summary>
        private string _selectedCategory = "All Categories";

        public ServerForgePage()
        {
            // Must run first, because LoadCatalog and RefreshToolchains write to named controls
            // that it creates.
            InitializeComponent();
            LoadCatalog();
            RefreshToolchains();
        }

        private void LoadCatalog()
        {
            var recipes = ServerForgeCatalog.GetAll();
            // The badge counts every catalog recipe, not just the ones the filters leave visible.
            Text_RecipeCountBadge.Text = $"{recipes.Count} Compilers";

            _allRecipes = recipes.Select(r =>
            {
                string imgUrl = GameImageResolver.GetGameImageUrl(r.FullName, r.StoreAppId);
                ImageSource imgSource = GameImageResolver.LoadImageSource(imgUrl, r.FullName);

                return new ForgeRecipeViewModel
                {
                    Recipe = r,
                    ImageSource = imgSource
                };
            }).ToList();

            // Fills the list the first time, using the default category and whatever the search
            // box holds.
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // The query is trimmed and lowercased, and each field is lowercased too, so matching
            // ignores case. For example, "  Val " becomes "val".
            string query = (TextBox_SearchForge.Text ?? string.Empty).Trim().ToLowerInvariant();

            IEnumerable<ForgeRecipeViewModel> filtered = _allRecipes;

            // Category filter
            if (!string.IsNullOrEmpty(_selectedCategory) && _selectedCategory != "All Categories")
            {
                // The Where clauses are lazy and chain onto each other. Nothing is evaluated until
                // the ToList at the end.
                filtered = filtered.Where(r => string.Equals(r.Category, _selectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            // Query filter
            if (!string.IsNullOrEmpty(query))
            {
                // A recipe matches if any one of these fields contains the query as a substring.
                filtered = filtered.Where(r =>
                    r.ShortName.ToLowerInvariant().Contains(query) ||
                    r.FullName.ToLowerInvariant().Contains(query) ||
                    r.Recipe.Universe.ToLowerInvariant().Contains(query) ||
                    r.Description.ToLowerInvariant().Contains(query) ||
                    r.ToolchainsSummary.ToLowerInvariant().Contains(query));
            }

            // ToList evaluates the filters now, with the current category and query, and gives the
            // ListView a fixed snapshot.
            ListView_ForgeRecipes.ItemsSource = filtered.ToList();
        }

        private void RefreshToolchains()
        {
            var toolStatuses = ForgeToolchainManager.GetAllToolchainStatuses();
            Items_Toolchains.ItemsSource = toolStatuses.Select(s => new ToolchainItemViewModel
            {
                Id = s.Id,
                Name = s.Name,
                Source = s.IsInstalled ? $"Ready • {s.Source}" : "Not Installed (Auto-provisioned on build)",
                IsInstalled = s.IsInstalled
            }).ToList();
        }

        private void Btn_ToggleToolchains_Click(object sender, RoutedEventArgs e)
        {
            // Status is refreshed only when the card is opened, not when it is hidden.
            if (Card_Toolchains.Visibility == Visibility.Visible)
            {
                Card_Toolchains.Visibility = Visibility.Collapsed;
            }
            else
            {
                RefreshToolchains();
                Card_Toolchains.Visibility = Visibility.Visible;
            }
        }

        private void Btn_RefreshToolchains_Click(object sender, RoutedEventArgs e)
        {
            RefreshToolchains();
        }

        private async void Btn_ProvisionToolchain_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the toolchain id. Any other sender or Tag type is ignored.
            if (sender is Wpf.Ui.Controls.Button btn && btn.Tag is string tcId)
            {
                Card_CompilerActivity.Visibility = Visibility.Visible;
                Text_SelectedRecipeTitle.Text = "Toolchain Provisioner // " + tcId.ToUpperInvariant();
                Text_CompilerStatus.Text = $"Provisioning portable toolchain '{tcId}' into {ForgeToolchainManager.ToolchainsRoot}...";
                Progress_Compile.IsIndeterminate = true;
                Text_CompilerLog.Text = string.Empty;
                // Keeps this button disabled while the await is pending, so the same toolchain
                // can't be started twice from it.
                btn.IsEnabled = false;

                bool success = await ForgeToolchainManager.ProvisionToolchainAsync(tcId, line =>
                {
                    // InvokeAsync queues each append on the UI thread, so the callback works
                    // whatever thread the manager calls it from.
                    Dispatcher.InvokeAsync(() =>
                    {
                        Text_CompilerLog.Text += line + Environment.NewLine;
                        Scroll_CompilerLog.ScrollToEnd();
                    });
                });

                // After the await, execution resumes on the UI thread, so the controls are updated
                // directly here.
                Progress_Compile.IsIndeterminate = false;
                Progress_Compile.Value = success ? 100 : 0;
                Text_CompilerStatus.Text = success ? "Toolchain '" + tcId.ToUpperInvariant() + "' is ready!" : "Toolchain '" + tcId.ToUpperInvariant() + "' provisioning encountered an issue.";
                btn.IsEnabled = true;
                RefreshToolchains();
            }
        }

        private void TextBox_SearchForge_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void Btn_CategoryFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.Button btn && btn.Tag is string categoryFilter)
            {
                // Stored before ApplyFilter runs, because the filter reads this field.
                _selectedCategory = categoryFilter;

                // Visually update which category button is focused
                foreach (var child in Panel_Categories.Children)
                {
                    if (child is Wpf.Ui.Controls.Button b)
                    {
                        // The clicked button gets Primary, and every other button in the panel
                        // gets Secondary.
                        b.Appearance = b == btn ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary;
                    }
                }

                ApplyFilter();
            }
        }

        private void Btn_SelectRecipeToCompile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Wpf.Ui.Controls.Button btn && btn.Tag is string recipeId)
            {
                // The cached view model supplies the image that was already loaded. If no match is
                // found, the catalog lookup is used instead and no image is passed.
                var vm = _allRecipes.FirstOrDefault(r => string.Equals(r.Id, recipeId, StringComparison.OrdinalIgnoreCase));
                var targetRecipe = vm?.Recipe ?? ServerForgeCatalog.FindById(recipeId);

                if (targetRecipe == null) return;

                var compilerWindow = new ForgeCompilerWindow(targetRecipe, vm?.ImageSource)
                {
                    Owner = Window.GetWindow(this)
                };

                // ShowDialog blocks until the window closes. The refresh afterwards picks up any
                // toolchain the build installed.
                compilerWindow.ShowDialog();
                RefreshToolchains();
            }
        }

        private void Btn_CloseCompilerDrawer_Click(object sender, RoutedEventArgs e)
        {
            Card_CompilerActivity.Visibility = Visibility.Collapsed;
        }
    }
}

/*
 * Holds one node of a stock-level tree as a bindable view model; each [ObservableProperty] setter
 * raises PropertyChanged, and nodes nest through Children.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Backoffice.UI.ViewModels
{
    public partial class StockLevelTreeNode : ObservableObject
    {
        [ObservableProperty]
        public partial string LocationName { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string ProductName { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string LotCode { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string HuCode { get; set; } = string.Empty;

        [ObservableProperty]
        public partial string UomName { get; set; } = string.Empty;

        [ObservableProperty]
        public partial decimal Quantity { get; set; }

        [ObservableProperty]
        public partial decimal Available { get; set; }

        /// <summary>
        /// Defaults to true, so a new node starts expanded.
        /// </summary>
        [ObservableProperty]
        public partial bool IsExpanded { get; set; } = true;

        /// <summary>
        /// Uses a WPF FontWeight, which ties this view model to WPF.
        /// </summary>
        [ObservableProperty]
        public partial System.Windows.FontWeight ProductFontWeight { get; set; } = System.Windows.FontWeights.Normal;

        /// <summary>
        /// Get-only and created once, so callers change its items rather than replacing it.
        /// </summary>
        public ObservableCollection<StockLevelTreeNode> Children { get; } = new();
    }
}

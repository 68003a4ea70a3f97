/*
 * Shows a production run screen for a view model supplied by the caller and sets it as the
 * DataContext. The IsViewMode dependency property is mirrored into the view model: once in the
 * constructor, then on every change through the property callback. Initialization is awaited on
 * each Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Shared.Client.Wpf.ViewModels;

namespace Shared.Client.Wpf.Views;

public partial class ProductionRunView : UserControl
{
    private readonly ProductionRunViewModelBase? _viewModel;

    public bool IsViewMode
    {
        get => (bool)GetValue(IsViewModeProperty);
        set => SetValue(IsViewModeProperty, value);
    }

    public ProductionRunView(ProductionRunViewModelBase viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;

        DataContext = _viewModel;

        // Copies the value the property holds after InitializeComponent, which is false unless the
        // XAML set it.
        _viewModel.IsViewMode = IsViewMode;

        Loaded += ProductionRunView_Loaded;
    }

    /// <summary>
    /// Defaults to false. Each change runs OnIsViewModeChanged, which pushes the new value to the
    /// view model.
    /// </summary>
    public static readonly DependencyProperty IsViewModeProperty =
        DependencyProperty.Register(
            nameof(IsViewMode),
            typeof(bool),
            typeof(ProductionRunView),
            new PropertyMetadata(false, OnIsViewModeChanged)
        );


    private static void OnIsViewModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ProductionRunView view)
            return;

        // A change can arrive before _viewModel is assigned in the constructor; it is skipped, and
        // the constructor then copies the value.
        if (view._viewModel is null)
            return;

        view._viewModel.IsViewMode = (bool)e.NewValue;
    }

    private async void ProductionRunView_Loaded(object? sender, RoutedEventArgs e)
    {
        // With the constructor always assigning the parameter, this only returns when a null view
        // model was passed in.
        if (_viewModel is null)
            return;

        await _viewModel.EnsureInitializedAsync();
    }
}

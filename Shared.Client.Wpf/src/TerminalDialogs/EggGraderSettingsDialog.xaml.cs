/*
 * Loads one egg grader by id, with the production-run includes, when the dialog is built, and lets
 * the user save it back. The load is started without being awaited. Until it ends, EggGrader is
 * null and Save stays disabled. Both the load and the save set IsBusy around their work and show
 * an error box on any exception, so neither ever throws out to the caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;
using Shared.Wpf.Components;

namespace Shared.Client.Wpf.TerminalDialogs;

/// <summary>
/// The egg grader's stored settings: its equipments, the track each one serves and their consumables. Saving stores
/// the grader; the production screen then reloads it from the update event.
/// </summary>
[ObservableObject]
public partial class EggGraderSettingsDialog : TerminalDialog
{
    private readonly IEggGraderService _eggGraderService;
    private readonly IMessageDialogService _messageDialogService;
    private readonly Guid _eggGraderId;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private EggGrader? eggGrader;

    [ObservableProperty]
    private bool isBusy;

    public EggGraderSettingsDialog(Guid eggGraderId)
    {
        DataContext = this;

        _eggGraderService = ServiceLocator.GetRequiredService<IEggGraderService>();
        _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();
        _eggGraderId = eggGraderId;

        InitializeComponent();

        // Not awaited. LoadAsync catches its own errors, so nothing escapes from this discarded
        // task.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // A null result leaves EggGrader null, which keeps CanSave false and Save disabled.
            EggGrader = await _eggGraderService.FindByIdAsync(_eggGraderId, EggGraderUtil.ProductionRunIncludes);
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError($"Erro ao carregar classificadora: {ex.Message}", "Erro interno");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// CanSave is checked again whenever EggGrader changes, through NotifyCanExecuteChangedFor on
    /// the field.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        IsBusy = true;
        try
        {
            await _eggGraderService.UpdateAsync(EggGrader!);
            // Set only after UpdateAsync succeeds. On an error the dialog stays open with the
            // edits intact, so the user can retry.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError($"Erro ao gravar classificadora: {ex.Message}", "Erro interno");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSave() => EggGrader != null;
}

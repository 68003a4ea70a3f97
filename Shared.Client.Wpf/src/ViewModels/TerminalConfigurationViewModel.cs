/*
 * Loads one terminal and the lists it picks from, then saves it. InitializeAsync fetches
 * templates, locations, series, egg graders and document types one after another, then the
 * terminal with its edit includes. On the UI thread it fills the collections and builds one
 * print-setting row per document type before setting Terminal. Save writes back only the rows that
 * have a printer and then closes. Errors are shown in a dialog; a load error also closes the
 * screen.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.ViewModels;
using Shared.Common.Entities;
using Shared.Common.Interfaces;
using Shared.Common.Util;
using Shared.DI.Infrastructure;
using Shared.Ui.Interfaces;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// The settings of one terminal that its screens read: template, location, series, egg grader, the pallet and
/// packaging label printers and reports, and the printer and report of each document type. Save stores them
/// through ITerminalService; a document type left without printer has no setting.
/// </summary>
public partial class TerminalConfigurationViewModel : ViewModelBase
{
    private readonly Guid _terminalId;
    private readonly ITerminalService _terminalService = ServiceLocator.GetRequiredService<ITerminalService>();
    private readonly IMessageDialogService _messageDialogService = ServiceLocator.GetRequiredService<IMessageDialogService>();

    [ObservableProperty] private Terminal? terminal;

    public ObservableCollection<TerminalTemplate> TerminalTemplates { get; } = [];
    public ObservableCollection<Location> Locations { get; } = [];
    public ObservableCollection<Series> Series { get; } = [];
    public ObservableCollection<EggGrader> EggGraders { get; } = [];
    public ObservableCollection<DocumentTypePrintSetting> DocumentTypePrintSettings { get; } = [];

    public event Action? RequestClose;

    public TerminalConfigurationViewModel(Guid terminalId)
    {
        _terminalId = terminalId;
    }

    /// <summary>Loads the choices first, so the terminal's ids find their items when it is bound.</summary>
    protected override async Task InitializeAsync()
    {
        try
        {
            IsBusy = true;
            var templates = await ServiceLocator.GetRequiredService<ITerminalTemplateService>().GetAllAsync();
            var locations = await ServiceLocator.GetRequiredService<ILocationService>().GetAllAsync();
            var series = await ServiceLocator.GetRequiredService<ISeriesService>().GetAllAsync();
            var eggGraders = await ServiceLocator.GetRequiredService<IEggGraderService>().GetAllAsync();
            var documentTypes = await ServiceLocator.GetRequiredService<IDocumentTypeService>().GetAllAsync();
            // A missing terminal throws here and takes the catch path, which shows the error and
            // closes the screen.
            var terminal = await _terminalService.FindByIdAsync(_terminalId, TerminalUtil.EditIncludes) ?? throw new Exception("Terminal não encontrado");
            await _uiThreadHelper.RunOnUIThreadAsync(() =>
            {
                templates.ForEach(TerminalTemplates.Add);
                locations.ForEach(Locations.Add);
                series.ForEach(Series.Add);
                eggGraders.ForEach(EggGraders.Add);
                foreach (var documentType in documentTypes)
                {
                    // The terminal's existing setting for this type is reused; otherwise a new one
                    // with one copy is built, which is only stored if a printer gets set.
                    var setting = terminal.TerminalDocumentTypes.FirstOrDefault(t => t.DocumentTypeId == documentType.Id)
                        ?? new TerminalDocumentType { TerminalId = terminal.Id, DocumentTypeId = documentType.Id, NumCopies = 1 };
                    DocumentTypePrintSettings.Add(new DocumentTypePrintSetting(documentType, setting));
                }
                Terminal = terminal;
            });
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError(ex.Message, "Erro - Definições do Terminal");
            // After a failed load the screen closes, so it is never left open with Terminal still
            // null.
            RequestClose?.Invoke();
        }
        finally
        {
            // Reset in finally, so a failed load does not leave the screen busy.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        // Terminal is null until the load finishes, and stays null if it failed, so Save does
        // nothing then.
        if (Terminal == null) return;
        try
        {
            IsBusy = true;
            // Rows with a blank or whitespace printer are dropped. For example, with three
            // document types and only one printer set, the terminal keeps one setting. Clearing a
            // printer removes that type's setting.
            Terminal.TerminalDocumentTypes = DocumentTypePrintSettings.Select(s => s.Setting).Where(s => !string.IsNullOrWhiteSpace(s.Printer)).ToList();
            await _terminalService.SaveAsync(Terminal);
            // Closes only after the save succeeds; on an error the dialog stays open with the
            // edits kept.
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            _messageDialogService.ShowError(ex.Message, "Erro - Definições do Terminal");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke();
}

/// <summary>One row of the document print settings: the document type and the terminal's setting for it.</summary>
public record DocumentTypePrintSetting(DocumentType DocumentType, TerminalDocumentType Setting);

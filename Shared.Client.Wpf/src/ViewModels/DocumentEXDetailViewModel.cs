using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Wpf.TerminalDialogs;
using Shared.Common.Entities;
using Shared.Common.Enums;
using Shared.Common.Filters;
using Shared.Common.Models;
using Shared.Common.Util;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>
/// The shipment (EX) editor behind DocumentEXDetailDialog: blank, or from a customer order (EC), taking its customer
/// and what is still to deliver of each order line. A finished shipment takes its quantities out of the stock of its
/// origin.
/// </summary>
public partial class DocumentEXDetailViewModel : DocumentDetailViewModelBase
{
    /// <summary>The stock locations of the terminal's building that a shipment can leave from.</summary>
    public ObservableCollection<Location> OriginLocations => Locations;

    protected override IRelayCommand CounterpartSearchCommand => CustomerSearchCommand;

    public DocumentEXDetailViewModel(Guid? documentId, Guid? fromDocumentId)
        : base(documentId, fromDocumentId, "EX", DocumentUtil.DocumentEXIncludes, DocumentUtil.DocumentECIncludes)
    {
    }

    protected override void Prepare(DocumentModel model, Document? from)
    {
        model.OriginLocation = Locations.FirstOrDefault(l => l.Id == _terminal.FinishedProductLocationId) ?? Locations.FirstOrDefault();
        model.Customer = from?.Customer;
    }

    /// <summary>Only what is still to deliver of each order line is taken; fully delivered lines are left out.</summary>
    protected override DocumentLine? LineFrom(DocumentLine fromLine, decimal left) => left <= 0 ? null : new DocumentLine
    {
        DocumentLineType = DocumentLineType.Issue,
        ProductPackaging = fromLine.ProductPackaging,
        Quantity = left,
        OrderedQuantity = left,
    };

    protected override DocumentLine NewLine() => new() { DocumentLineType = DocumentLineType.Issue };

    protected override void OnLoad(Document document)
    {
        document.OriginLocation = Locations.FirstOrDefault(l => l.Id == document.OriginLocationId) ?? document.OriginLocation;
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void CustomerSearch()
    {
        var dialog = new CustomerSearchDialog(new CustomerFilter { IsActive = true });
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            DocumentModel.Customer = dialog.Result;
        }
    }
}

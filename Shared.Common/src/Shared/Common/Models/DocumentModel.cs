using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Shared.Common.Entities;

namespace Shared.Common.Models;

/// <summary>
/// A document as the screens show and edit it. Header fields write through to the wrapped Document (a
/// navigation together with its id), lines are kept as DocumentLineModels, and GetEntity() gives the
/// Document back with the lines as they are now. IsChanged turns true on any edit of the header, the line
/// list, a line or an allocation; it is false right after wrapping a loaded document.
/// </summary>
public class DocumentModel : ObservableObject
{
    private readonly Document _document;
    private bool _isChanged;
    private bool _isLocked;

    public DocumentModel() : this(new Document())
    {
    }

    public DocumentModel(Document document)
    {
        _document = document;
        DocumentLines = new ObservableCollection<DocumentLineModel>((document.DocumentLines ?? []).Select(dl => new DocumentLineModel(dl)));
        foreach (var line in DocumentLines)
        {
            line.PropertyChanged += DocumentLine_PropertyChanged;
        }

        DocumentLines.CollectionChanged += DocumentLines_CollectionChanged;
    }

    public Guid? Id => _document.Id;

    public string? Barcode => _document.Barcode;

    public DateTime CreatedAt => _document.CreatedAt;

    public Customer? Customer
    {
        get => _document.Customer;
        set => SetHeader(value?.Id != _document.Customer?.Id, () => (_document.Customer, _document.CustomerId) = (value, value?.Id));
    }

    public Supplier? Supplier => _document.Supplier;

    public DateTime Date
    {
        get => _document.Date;
        set => SetHeader(value != _document.Date, () => _document.Date = value);
    }

    public DateTime? LayDate
    {
        get => _document.LayDate;
        set => SetHeader(value != _document.LayDate, () => _document.LayDate = value);
    }

    public Series? Series
    {
        get => _document.Series;
        set => SetHeader(value?.Id != _document.Series?.Id, () => (_document.Series, _document.SeriesId) = (value, value?.Id));
    }

    public DocumentType? DocumentType
    {
        get => _document.DocumentType;
        set => SetHeader(value?.Id != _document.DocumentType?.Id, () => (_document.DocumentType, _document.DocumentTypeId) = (value, value?.Id));
    }

    public DocumentStatus? DocumentStatus
    {
        get => _document.DocumentStatus;
        set => SetHeader(value?.Id != _document.DocumentStatus?.Id, () => (_document.DocumentStatus, _document.DocumentStatusId) = (value, value?.Id));
    }

    public Guid? DocumentStatusId => _document.DocumentStatusId;

    public Location? OriginLocation
    {
        get => _document.OriginLocation;
        set => SetHeader(value?.Id != _document.OriginLocation?.Id, () => (_document.OriginLocation, _document.OriginLocationId) = (value, value?.Id));
    }

    public Location? DestinationLocation
    {
        get => _document.DestinationLocation;
        set => SetHeader(value?.Id != _document.DestinationLocation?.Id, () => (_document.DestinationLocation, _document.DestinationLocationId) = (value, value?.Id));
    }

    /// <summary>The product a conversion or production document makes (the document's Product).</summary>
    public Product? DestinationProduct
    {
        get => _document.Product;
        set => SetHeader(value?.Id != _document.Product?.Id, () => (_document.Product, _document.ProductId) = (value, value?.Id));
    }

    public ObservableCollection<DocumentLineModel> DocumentLines { get; }

    public bool IsChanged
    {
        get => _isChanged;
        private set => SetProperty(ref _isChanged, value);
    }

    /// <summary>Set by the screens while another terminal holds a lease on the document.</summary>
    public bool IsLocked
    {
        get => _isLocked;
        set => SetProperty(ref _isLocked, value);
    }

    public Document GetEntity()
    {
        _document.DocumentLines = DocumentLines.Select(dl => dl.GetEntity()).ToList();
        return _document;
    }

    /// <summary>
    /// Assigns and notifies. Replacing a navigation by another instance with the same id (a reloaded list)
    /// notifies but is not an edit.
    /// </summary>
    private void SetHeader(bool changed, Action assign, [CallerMemberName] string? propertyName = null)
    {
        assign();
        OnPropertyChanged(propertyName);
        if (changed)
        {
            IsChanged = true;
        }
    }

    private void DocumentLines_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (DocumentLineModel line in e.OldItems ?? Array.Empty<DocumentLineModel>())
        {
            line.PropertyChanged -= DocumentLine_PropertyChanged;
        }

        foreach (DocumentLineModel line in e.NewItems ?? Array.Empty<DocumentLineModel>())
        {
            line.PropertyChanged += DocumentLine_PropertyChanged;
        }

        IsChanged = true;
    }

    private void DocumentLine_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The fulfilled quantity is shown next to a line but is not part of the document.
        if (e.PropertyName != nameof(DocumentLineModel.FulfilledQuantity))
        {
            IsChanged = true;
        }
    }
}

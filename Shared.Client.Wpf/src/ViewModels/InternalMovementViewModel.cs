/*
 * Builds and saves an internal movement document of type "MS". The user picks an origin location
 * and moves the document lines available there into a selection, either by double-click or by
 * scanning a handling-unit code. The user then picks a destination, date, time and user, and
 * saves. The constructor pulls its services from the service locator, registers entity-change
 * handlers that reload users, terminal, locations and lines, and starts InitializeAsync without
 * awaiting it. Each Refresh method fetches data off the UI thread, rebuilds its observable
 * collection inside Dispatcher.Invoke, restores the previous selection by Id and passes any
 * failure back through a TaskCompletionSource. Choosing an origin clears the selection and reloads
 * available lines and destinations, and Save is enabled only while an origin, a destination and at
 * least one selected line are present.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shared.Client.Enums;
using Shared.Client.Managers;
using Shared.Client.Services;
using Shared.Common.Dtos.Print;
using Shared.Common.Entities;
using Shared.Common.Filters;
using Shared.Common.Interfaces;
using Shared.Common.Models;
using Shared.Events.Events;
using Shared.Events.Interfaces;
using Shared.Ui.Enums;
using Shared.Ui.Interfaces;
using Shared.Wpf.Interfaces;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Task = System.Threading.Tasks.Task;
using Infrastructure = Shared.DI.Infrastructure;

namespace Shared.Client.Wpf.ViewModels
{
    /// <summary>Represents the InternalMovementViewModel class.</summary>
    public partial class InternalMovementViewModel : ObservableObject, ITextInputHandler
    {
        /// <summary>The entity event store.</summary>
        private readonly IEntityEventStore _entityEventStore;
        /// <summary>The document printing service.</summary>
        private readonly DocumentPrintingService _documentPrintingService;
        /// <summary>The session manager.</summary>
        private readonly SessionManager _sessionManager;
        /// <summary>The user service.</summary>
        private readonly IUserService _userService;
        /// <summary>The document line service.</summary>
        private readonly IDocumentLineService _documentLineService;
        /// <summary>The document status service.</summary>
        private readonly IDocumentStatusService _documentStatusService;
        /// <summary>The document type service.</summary>
        private readonly IDocumentTypeService _documentTypeService;
        /// <summary>The document service.</summary>
        private readonly IDocumentService _documentService;
        /// <summary>The location service.</summary>
        private readonly ILocationService _locationService;
        /// <summary>The message dialog service.</summary>
        private readonly IMessageDialogService _messageDialogService;
        /// <summary>The series service.</summary>
        private readonly ISeriesService _seriesService;
        /// <summary>The terminal service.</summary>
        private readonly ITerminalService _terminalService;
        /// <summary>The report file service.</summary>
        private readonly Reporting.Interfaces.IReportFileService _reportFileService;
        /// <summary>The terminal.</summary>
        private TerminalModel _terminal;
        /// <summary>The terminal series.</summary>
        private Series _terminalSeries;
        /// <summary>The terminal building.</summary>
        private Location _terminalBuilding;
        /// <summary>The document statuses.</summary>
        private List<DocumentStatus> _documentStatuses = [];
        /// <summary>The ms document type.</summary>
        private DocumentType _msDocumentType;
        /// <summary>The closed document status.</summary>
        private DocumentStatus _closedDocumentStatus;
        /// <summary>Set while the origin list is reloaded and its selection restored.</summary>
        private bool _refreshingOriginLocations;
        /// <summary>The selected origin location.</summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        public partial Location SelectedOriginLocation { get; set; }

        /// <summary>
        /// Called by the generated setter of SelectedOriginLocation after its value changes, and
        /// called directly by RefreshOriginLocations with a null old value when a reload changes
        /// the origin; the old value is not used.
        /// </summary>
        partial void OnSelectedOriginLocationChanged(Location oldValue, Location newValue)
        {
            // Selected lines belong to the previous origin, so they are dropped before the
            // available lines and destinations are reloaded for the new origin. These refresh
            // calls are not awaited; their failures are shown to the user.
            if (_refreshingOriginLocations) { return; }
            SelectedLines.Clear();
            // Both refreshes read SelectedOriginLocation, which already holds the new value here,
            // and they run overlapped because neither is awaited.
            _ = RefreshAvailableLines().ShowExceptions(_messageDialogService);
            _ = RefreshDestinationLocations().ShowExceptions(_messageDialogService);
        }
        /// <summary>The selected destination location.</summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        public partial Location SelectedDestinationLocation { get; set; }
        /// <summary>The selected date.</summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        public partial DateTime? SelectedDate { get; set; }
        /// <summary>The selected time.</summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        public partial TimeSpan? SelectedTime { get; set; }
        /// <summary>The users.</summary>
        [ObservableProperty] public partial ObservableCollection<User> Users { get; set; } = [];
        /// <summary>The selected user.</summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        public partial User SelectedUser { get; set; }
        /// <summary>The origin locations.</summary>
        [ObservableProperty] public partial ObservableCollection<Location> OriginLocations { get; set; } = [];
        /// <summary>The destination locations.</summary>
        [ObservableProperty] public partial ObservableCollection<Location> DestinationLocations { get; set; } = [];
        /// <summary>The available lines.</summary>
        [ObservableProperty] public partial ObservableCollection<DocumentLine> AvailableLines { get; set; } = [];
        /// <summary>The selected available line.</summary>
        [ObservableProperty] public partial DocumentLine SelectedAvailableLine { get; set; }
        /// <summary>The selected lines.</summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
        public partial ObservableCollection<DocumentLine> SelectedLines { get; set; } = [];
        /// <summary>The selected selected line.</summary>
        [ObservableProperty] public partial DocumentLine SelectedSelectedLine { get; set; }
        /// <summary>The buffer.</summary>
        private string _buffer = string.Empty;
        /// <summary>Processes the barcode.</summary>
        /// <param name="lpnToMove">The lpn to move.</param>
        public void ProcessBarcode(string lpnToMove)
        {
            // The scanned LPN picks the available line that holds that unit, as a double-click on it
            // does. A unit that is not in the origin is reported.
            var line = AvailableLines.FirstOrDefault(l => l.DocumentLineAllocations.Any(a => a.DestinationHandlingUnit?.HandlingUnitIdentifier == lpnToMove));
            // The whole scanned text is compared with each allocation's destination handling-unit
            // identifier, allocations without a destination unit never match, and the first
            // matching line is taken. A line already moved is no longer in AvailableLines, so
            // scanning the same code twice reports an error on the second scan.
            if (line == null)
            {
                // Only a toast is shown and nothing else changes; ProcessText has already emptied
                // its buffer by this point.
                Infrastructure.ServiceLocator.GetRequiredService<Client.Interfaces.IToastManager>().ShowError($"Palete não encontrada na origem: {lpnToMove}");
                return;
            }
            // Adding raises CollectionChanged, which refreshes the Save command's enabled state;
            // removing the line from AvailableLines afterwards keeps it listed on one side only.
            SelectedLines.Add(line);
            AvailableLines.Remove(line);
        }
        /// <summary>Handles a scan: the whole code, as TerminalViewModel routes it.</summary>
        public Task HandleTextInputAsync(string text)
        {
            // The text is taken as one complete code with no carriage-return handling, unlike
            // ProcessText; the work is synchronous, so a completed task is returned.
            ProcessBarcode(text);
            return Task.CompletedTask;
        }
        /// <summary>Processes the text.</summary>
        /// <param name="text">The text.</param>
        public void ProcessText(string text)
        {
            // Input can arrive in fragments that are appended to _buffer until a fragment ending
            // in a carriage return submits the buffer, so "AB", "C", "\r" submits "ABC". The
            // terminating fragment's own text is not appended: "ABC\r" in one call submits only
            // what was buffered before it.
            if (text.EndsWith('\r'))
            {
                // The buffer is emptied before ProcessBarcode runs, so the next code starts fresh
                // even when this one is not found.
                var lpn = _buffer; _buffer = string.Empty;
                ProcessBarcode(lpn); return;
            }
            _buffer += text;
        }
        /// <summary>Initializes a new instance of the <see cref="InternalMovementViewModel" /> class.</summary>
        public InternalMovementViewModel()
        {
            // The constructor takes no parameters, so each dependency is pulled from the static
            // service locator.
            _entityEventStore = Infrastructure.ServiceLocator.GetRequiredService<IEntityEventStore>();
            _documentPrintingService = Infrastructure.ServiceLocator.GetRequiredService<DocumentPrintingService>();
            _sessionManager = Infrastructure.ServiceLocator.GetRequiredService<SessionManager>();
            _userService = Infrastructure.ServiceLocator.GetRequiredService<IUserService>();
            _documentLineService = Infrastructure.ServiceLocator.GetRequiredService<IDocumentLineService>();
            _documentStatusService = Infrastructure.ServiceLocator.GetRequiredService<IDocumentStatusService>();
            _documentTypeService = Infrastructure.ServiceLocator.GetRequiredService<IDocumentTypeService>();
            _documentService = Infrastructure.ServiceLocator.GetRequiredService<IDocumentService>();
            _locationService = Infrastructure.ServiceLocator.GetRequiredService<ILocationService>();
            _messageDialogService = Infrastructure.ServiceLocator.GetRequiredService<IMessageDialogService>();
            _seriesService = Infrastructure.ServiceLocator.GetRequiredService<ISeriesService>();
            _terminalService = Infrastructure.ServiceLocator.GetRequiredService<ITerminalService>();
            _reportFileService = Infrastructure.ServiceLocator.GetRequiredService<Reporting.Interfaces.IReportFileService>();
            // Only changes to this session's terminal matter, and the null check covers events
            // that arrive before InitializeAsync has loaded _terminal.
            _entityEventStore.RegisterHandler<EntityChangedEvent<Terminal, Guid>>(async (evt) =>
            {
                if (_terminal == null || (_terminal.Id != evt.EntityId)) { return; }
                await RefreshTerminal();
            });
            // Any document change reloads available lines first and then re-syncs the selection.
            // The order matters because RefreshSelectedLines keeps only lines present in the
            // freshly loaded AvailableLines.
            _entityEventStore.RegisterHandler<EntityChangedEvent<Document, Guid>>(async (evt) =>
            {
                await RefreshAvailableLines();
                await RefreshSelectedLines();
            });
            // Reloads both origin and destination lists, which clears the selected lines if the
            // selected origin is no longer offered.
            _entityEventStore.RegisterHandler<EntityChangedEvent<Location, Guid>>(async (evt) =>
            {
                await RefreshLocations();
            });
            // The user list is rebuilt and SelectedUser is kept by Id.
            _entityEventStore.RegisterHandler<EntityChangedEvent<User, Guid>>(async (evt) =>
            {
                await RefreshUsers();
            });
            // Adding or removing items does not reassign the SelectedLines property, so its
            // NotifyCanExecuteChangedFor attribute never sees those changes; this subscription
            // forwards them to the Save command.
            SelectedLines.CollectionChanged += SelectedLines_CollectionChanged;
            // Date and time default to the moment the view model is built and become the
            // document's DispatchDate on save.
            SelectedDate = DateTime.Today;
            SelectedTime = DateTime.Now.TimeOfDay;
            // InitializeAsync is started without awaiting so the constructor returns at once; it
            // catches and shows its own errors, and the lists fill in when it finishes.
            InitializeAsync().ConfigureAwait(false);
        }

        /// <summary>Handles the CollectionChanged event of the SelectedLines control.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="NotifyCollectionChangedEventArgs" /> instance containing the event data.</param>
        private void SelectedLines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Add and Remove are the actions used when lines move one at a time through
            // ProcessBarcode and DoubleClick.
            if (args.Action == NotifyCollectionChangedAction.Add ||
                args.Action == NotifyCollectionChangedAction.Remove)
            {
                SaveCommand.NotifyCanExecuteChanged();
            }
        }
        /// <summary>Initializes this instance asynchronously.</summary>
        private async Task InitializeAsync()
        {
            try
            {
                // First throws when no type has code "MS" or no status has code "finished". The
                // catch below then shows the message, and the rest of initialization is skipped.
                var documentTypes = await _documentTypeService.GetAllAsync();
                _msDocumentType = documentTypes.First(d => d.Code == "MS");
                _documentStatuses = await _documentStatusService.GetAllAsync();
                _closedDocumentStatus = _documentStatuses.First(ds => ds.Code == "finished");
                // Users must be loaded before SelectedUser is set at the end. RefreshTerminal must
                // finish before RefreshData because RefreshOriginLocations reads _terminalBuilding
                // outside Enterprise mode.
                await RefreshUsers();
                await RefreshTerminal();
                await RefreshData();
                // No origin is selected while RefreshData runs, so that pass leaves destinations
                // and available lines empty. Assigning the first origin here triggers
                // OnSelectedOriginLocationChanged, which reloads both, and
                // RefreshDestinationLocations then falls back to the first destination.
                SelectedOriginLocation = OriginLocations.FirstOrDefault();
                SelectedDestinationLocation = DestinationLocations.FirstOrDefault();
                // The session user is preselected. SelectedUser stays null when that user is not
                // in the list, and Save then records no creator.
                SelectedUser = Users.FirstOrDefault(u => u.Id == _sessionManager.UserId);
            }
            catch (Exception ex)
            {
                _messageDialogService.Show(ex.Message, "Erro - TransportViewModel.InitializeAsync");
            }
        }
        /// <summary>Refreshes the terminal.</summary>
        protected async Task RefreshTerminal()
        {
            // TerminalId, SeriesId and LocationId are read with .Value, so each must be set or
            // InvalidOperationException is thrown.
            var terminal = await _terminalService.FindByIdAsync(_sessionManager.TerminalId.Value, Shared.Common.Util.TerminalUtil.PdaIncludes);
            _terminal = new TerminalModel(terminal);
            _terminalSeries = await _seriesService.FindByIdAsync(_terminal.SeriesId.Value);
            _terminalBuilding = await _locationService.FindByIdAsync(_terminal.LocationId.Value);
            // The building is looked up one level only. A terminal at a location whose ParentId is
            // P gets P, and P's own parent is not followed; a terminal at a parentless location
            // uses that location itself.
            if (_terminalBuilding.ParentId.HasValue)
            {
                _terminalBuilding = await _locationService.FindByIdAsync(_terminalBuilding.ParentId.Value) ?? throw new Exception("Edificio não encontrado");
            }
        }
        /// <summary>Refreshes the data.</summary>
        protected async Task RefreshData()
        {
            // Origins, destinations and available lines load concurrently, and each refresh sends
            // its own collection changes to the UI thread.
            await Task.WhenAll(
                RefreshLocations(),
                RefreshAvailableLines());
        }
        /// <summary>Refreshes the users.</summary>
        protected async Task RefreshUsers()
        {
            // The fetch runs on the calling thread; only the collection update below is sent to
            // the UI thread.
            var users = await _userService.GetAllAsync();

            // Dispatcher.Invoke blocks until the delegate ends, so the TaskCompletionSource is
            // already complete at the await below; it carries any exception out of the delegate to
            // awaiting callers.
            var tcs = new TaskCompletionSource<bool>();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Guid? selectedUserId = null;
                    if (SelectedUser != null)
                    {
                        selectedUserId = SelectedUser.Id;
                    }
                    // The list is rebuilt from new objects, so the selection is reset to null and
                    // then found again by Id; a user missing from the reload leaves it null.
                    Users.Clear();
                    foreach (var user in users)
                    {
                        Users.Add(user);
                    }
                    SelectedUser = null;
                    if (selectedUserId.HasValue)
                    {
                        SelectedUser = Users.FirstOrDefault(p => p.Id == selectedUserId);
                    }
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            await tcs.Task;
        }
        /// <summary>Refreshes the locations.</summary>
        protected async Task RefreshLocations()
        {
            await Task.WhenAll(
                RefreshOriginLocations(),
                RefreshDestinationLocations());
        }
        /// <summary>Refreshes the origin locations.</summary>
        protected async Task RefreshOriginLocations()
        {
            // In Enterprise mode every location with stock is an origin. Otherwise only locations
            // with stock under the terminal's building qualify, which needs RefreshTerminal to
            // have run first.
            var originLocations = new List<Location>();
            if (_sessionManager.ApplicationMode == ApplicationMode.Enterprise)
            {
                originLocations = await _locationService.GetAllAsync(null,
                    new LocationFilter()
                    {
                        HasStock = true,
                    });
            }
            else
            {
                originLocations = await _locationService.GetAllAsync(null,
                    new LocationFilter()
                    {
                        HasStock = true,
                        ParentId = _terminalBuilding.Id!.Value
                    });
            }
            var tcs = new TaskCompletionSource<bool>();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Guid? selectedOriginLocationId = null;
                    if (SelectedOriginLocation != null)
                    {
                        selectedOriginLocationId = SelectedOriginLocation.Id;
                    }
                    // The flag stops OnSelectedOriginLocationChanged from reacting to the
                    // temporary null and to the re-selection below.
                    _refreshingOriginLocations = true;
                    OriginLocations.Clear();
                    foreach (var originLocation in originLocations)
                    {
                        OriginLocations.Add(originLocation);
                    }
                    // Same reset-and-reselect-by-Id as for users. Only when the origin has really
                    // changed does OnSelectedOriginLocationChanged clear the selected lines and
                    // reload the dependent lists.
                    SelectedOriginLocation = null;
                    if (selectedOriginLocationId.HasValue)
                    {
                        SelectedOriginLocation = OriginLocations.FirstOrDefault(p => p.Id == selectedOriginLocationId);
                    }
                    _refreshingOriginLocations = false;
                    // Comparing Ids decides whether the origin really changed. If origin X is
                    // still in the new list, X is selected again, nothing reloads and the selected
                    // lines survive. If X is gone, the selection becomes null and the handler
                    // clears the selected lines and empties the dependent lists. Null before and
                    // after makes no call.
                    if (SelectedOriginLocation?.Id != selectedOriginLocationId)
                    {
                        OnSelectedOriginLocationChanged(null, SelectedOriginLocation);
                    }
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            await tcs.Task;
        }
        /// <summary>Refreshes the destination locations.</summary>
        protected async Task RefreshDestinationLocations()
        {
            // The list is cleared first, so it stays empty when there is no origin.
            System.Windows.Application.Current.Dispatcher.Invoke(DestinationLocations.Clear);
            if (SelectedOriginLocation == null) { return; }
            // The origin's building is its parent, or the origin itself when it has no parent.
            var buildingId = SelectedOriginLocation.ParentId ?? SelectedOriginLocation.Id;
            var locations = await _locationService.GetAllAsync(null,
                new LocationFilter()
                {
                    HasStock = true,
                });

            // Destinations are locations with stock that are not directly under that building. For
            // example, origin A under building B excludes every location whose ParentId is B, A
            // included, while locations without a parent compare unequal and stay.
            // buildingId.Value throws if the origin has neither a ParentId nor an Id.
            var destinationLocations = locations.Where(l => l.ParentId != buildingId.Value).ToList();
            var tcs = new TaskCompletionSource<bool>();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Guid? selectedDestinationLocationId = null;
                    if (SelectedDestinationLocation != null)
                    {
                        selectedDestinationLocationId = SelectedDestinationLocation.Id;
                    }
                    // The selection is cleared before the rebuild and then restored by Id. If the
                    // old destination is gone or none was chosen, the first entry is taken, so the
                    // destination is null only when the list is empty.
                    SelectedDestinationLocation = null;
                    DestinationLocations.Clear();
                    foreach (var destinationLocation in destinationLocations)
                    {
                        DestinationLocations.Add(destinationLocation);
                    }
                    if (selectedDestinationLocationId.HasValue)
                    {
                        SelectedDestinationLocation = DestinationLocations.FirstOrDefault(w => w.Id == selectedDestinationLocationId);
                    }
                    if (SelectedDestinationLocation == null)
                    {
                        SelectedDestinationLocation = DestinationLocations.FirstOrDefault();
                    }
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            await tcs.Task;
        }
        /// <summary>Refreshes the available lines.</summary>
        protected async Task RefreshAvailableLines()
        {
            // With no origin there is nothing to offer, so the list is only emptied.
            if (SelectedOriginLocation == null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    AvailableLines.Clear();
                });
                return;
            }
            // The origin must carry an Id because it is read with .Value. This method does not
            // drop lines already in SelectedLines; RefreshSelectedLines does that.
            List<DocumentLine> documentLines = await _documentLineService.GetAvailableInLocationAsync(SelectedOriginLocation.Id!.Value);

            var tcs = new TaskCompletionSource<bool>();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // The selection is restored by Id because the list holds new objects, and a
                    // vanished line leaves SelectedAvailableLine null. With no previous selection,
                    // it is not assigned.
                    Guid? selectedAvailableLineId = null;
                    if (SelectedAvailableLine != null)
                    {
                        selectedAvailableLineId = SelectedAvailableLine.Id;
                    }
                    AvailableLines.Clear();
                    foreach (var documentLine in documentLines)
                    {
                        AvailableLines.Add(documentLine);
                    }
                    if (selectedAvailableLineId.HasValue)
                    {
                        SelectedAvailableLine = AvailableLines.FirstOrDefault(l => l.Id == selectedAvailableLineId);
                    }
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            await tcs.Task;
        }
        /// <summary>Refreshes the selected lines.</summary>
        protected async Task RefreshSelectedLines()
        {
            var tcs = new TaskCompletionSource<bool>();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Guid? selectedSelectedLineId = null;
                    if (SelectedSelectedLine != null)
                    {
                        selectedSelectedLineId = SelectedSelectedLine.Id;
                    }

                    // The selection is copied, cleared and rebuilt from AvailableLines, so it
                    // holds the freshly loaded objects and drops lines no longer available. For
                    // example, selected L1, L2 with reloaded L1, L3 gives SelectedLines L1 and
                    // AvailableLines L3, and the new order follows AvailableLines.
                    var selectedLines = new ObservableCollection<DocumentLine>(SelectedLines);
                    SelectedLines.Clear();

                    foreach (var line in AvailableLines)
                    {
                        if (selectedLines.Any(l => l.Id == line.Id))
                        {
                            SelectedLines.Add(line);
                        }
                    }
                    // Removing the kept lines from AvailableLines keeps each line on one side
                    // only.
                    foreach (var line in SelectedLines)
                    {
                        AvailableLines.Remove(line);
                    }
                    if (selectedSelectedLineId.HasValue)
                    {
                        SelectedSelectedLine = SelectedLines.FirstOrDefault(l => l.Id == selectedSelectedLineId);
                    }

                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            await tcs.Task;
        }
        /// <summary>Moves the selected available line to the selected lines.</summary>
        [RelayCommand]
        public async Task DoubleClick()
        {
            // Does nothing without a selection; otherwise it makes the same move as a scan, and
            // the Add refreshes the Save command.
            if (SelectedAvailableLine == null) { return; }
            SelectedLines.Add(SelectedAvailableLine);
            AvailableLines.Remove(SelectedAvailableLine);
        }
        /// <summary>Reprints this instance.</summary>
        [RelayCommand]
        public void Reprint()
        {
            // Needs _terminal and _msDocumentType, both set during InitializeAsync; the print
            // options are those this terminal holds for the MS document type.
            var options = _terminal.GetDocumentPrintOptions(_msDocumentType.Id!.Value);
            if (!options.IsValid())
            {
                // An invalid configuration is reported and no dialog opens.
                _messageDialogService.ShowError("Configuração inválida ou incompleta", "");
                return;
            }

            // The dialog receives the current destination list and choice as they stand at the
            // moment of the click.
            var vm = new Client.ViewModels.ReprintDocumentViewModel(
                _msDocumentType,
                options.Printer,
                options.ReportFileId,
                DestinationLocations.ToList(),
                SelectedDestinationLocation);

            // The dialog is built by a factory delegate registered in the service locator that
            // takes the view model, and ShowDialog is then called on the result.
            Infrastructure.ServiceLocator.GetRequiredService<Func<
                Client.ViewModels.ReprintDocumentViewModel,
                Client.Interfaces.IReprintDocumentDialog>
                >()(vm).ShowDialog();
        }
        /// <summary>Validates this instance.</summary>
        protected bool Validate()
        {
            // Checks run in order and only the first failure is shown: origin, then destination,
            // then at least one line. Date, time and user are not checked here.
            if (SelectedOriginLocation == null)
            {
                _messageDialogService.Show("Pavilhao origem vazio ou inválido", "Erro validação");
                return false;
            }
            if (SelectedDestinationLocation == null)
            {
                _messageDialogService.Show("Armazem destino vazio ou inválido", "Erro validação");
                return false;
            }
            if (SelectedLines.Count == 0)
            {
                _messageDialogService.Show("Sem Itens selecionados", "Erro validação");
                return false;
            }
            return true;
        }
        /// <summary>Saves this instance.</summary>
        /// <returns>A Task.</returns>
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task Save()
        {
            // Validate repeats the CanSave checks and tells the user which one failed.
            if (!Validate()) { return; }
            // The document is saved directly with the "finished" status in the terminal's series.
            // DispatchDate joins the date part of SelectedDate with SelectedTime, so a chosen day
            // plus 14:30 gives that day at 14:30; both must hold values because Validate does not
            // check them. CreatedByUserId is null when no user is selected.
            var document = new Document()
            {
                SeriesId = _terminalSeries.Id,
                DocumentTypeId = _msDocumentType.Id,
                DocumentStatusId = _closedDocumentStatus.Id,
                Date = DateTime.Now,
                DispatchDate = SelectedDate!.Value.Date + SelectedTime!.Value,
                DestinationLocationId = SelectedDestinationLocation!.Id,
                OriginLocationId = SelectedOriginLocation!.Id,
                CreatedByUserId = SelectedUser?.Id
            };
            // One new line is made for each selected line, numbered from 1 in SelectedLines order
            // (three lines give 1, 2, 3). Each points back to its source through
            // OriginDocumentLineId, copies product, unit and quantity, and starts with an empty
            // allocation list.
            var msDocumentLines = new List<DocumentLine>();
            foreach (var line in SelectedLines)
            {
                var msDocumentLine = new DocumentLine()
                {
                    LineNumber = msDocumentLines.Count + 1,
                    OriginDocumentLineId = line.Id,
                    ProductId = line.ProductId,
                    UOMId = line.UOMId,
                    Quantity = line.Quantity,
                    DocumentLineAllocations = new List<DocumentLineAllocation>()
                };
                msDocumentLines.Add(msDocumentLine);
            }
            document.DocumentLines = msDocumentLines;
            // If saving throws, the steps below are skipped, so the selection stays in place for
            // another try.
            await _documentService.SaveDocumentAsync(document);
            // Clearing the selection empties the right-hand list; the lines are not put back into
            // AvailableLines here.
            SelectedLines.Clear();
            _messageDialogService.Show("Documento criado", "Sucesso");
        }
        /// <summary>Determines whether this instance can save.</summary>
        /// <returns>A bool value.</returns>
        public bool CanSave()
        {
            // SaveCommand's CanExecute is re-evaluated when origin, destination, date, time, user
            // or the SelectedLines property change. It is also re-evaluated on line adds and
            // removes through SelectedLines_CollectionChanged.
            return SelectedOriginLocation != null &&
                   SelectedDestinationLocation != null &&
                   SelectedLines.Count > 0;
        }
    }
}

/*
 * Shows a zone's track numbers as one comma-separated description, e.g. tracks [1, 4, 7] give "1,
 * 4, 7".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace Shared.Client.Wpf.ViewModels;

public partial class ZoneViewModel : ObservableObject
{
    public string Description
    {
        get
        {
            return string.Join(", ", Tracks);
        }
    }

    public List<int> Tracks { get; set; }

    public ZoneViewModel(List<int> tracks)
    {
        Tracks = tracks;
        // Description is computed from Tracks, and only this call raises its change notification;
        // assigning Tracks later does not.
        OnPropertyChanged(nameof(Description));
    }
}

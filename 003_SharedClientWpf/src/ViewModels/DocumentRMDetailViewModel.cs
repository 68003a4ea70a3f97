using Shared.Client.ViewModels;

namespace Shared.Client.Wpf.ViewModels;

/// <summary>The RM (goods receipt) document editor behind DocumentRMDetailDialog.</summary>
public partial class DocumentRMDetailViewModel : ViewModelBase
{
}

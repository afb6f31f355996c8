/*
 * Shared MVVM base giving view models property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WindowsMonitor.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}

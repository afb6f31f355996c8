using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using WindowsMonitor.Desktop.Models;
using WindowsMonitor.Desktop.Services;
using WindowsMonitor.Desktop.ViewModels;

namespace WindowsMonitor.Desktop.Views;

public partial class UptimeView : UserControl
{
}

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using WindowsMonitor.Desktop.ViewModels;

namespace WindowsMonitor.Desktop;

/// <summary>
/// Finds the view of a view model by name: "…ViewModel" is shown by "…View".
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
            return null;

        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is not null
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}

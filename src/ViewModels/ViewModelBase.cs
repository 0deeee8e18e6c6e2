/*
 * An empty abstract base class that passes CommunityToolkit's ObservableObject property-change
 * notification on to any view model deriving from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Waypoint.ViewModels;

/// <summary>
/// Being abstract, it can only be created through a class that derives from it.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}

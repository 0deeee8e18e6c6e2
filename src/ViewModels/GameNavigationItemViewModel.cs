using CommunityToolkit.Mvvm.ComponentModel;
using Waypoint.Models;

namespace Waypoint.ViewModels;

/// <summary>A game's button in the games list.</summary>
public partial class GameNavigationItemViewModel : ObservableObject
{
    public GameNavigationItemViewModel(GameDefinition game)
    {
        Game = game;
    }

    /// <summary>Replaced with a copy when the server reports a new player count.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name))]
    private GameDefinition game = null!;

    [ObservableProperty]
    private bool isSelected;

    public string Name => Game.Name;
}

// Stand-in for the game: two namespaces the mod imports and names nothing from.
namespace BackpackSystem.Model
{
    /// <summary>The game's bag model lives here; the mod uses none of it.</summary>
    public sealed class BagModel
    {
    }
}

namespace GameCore.HotUpdate.BackpackSystem.SM
{
    /// <summary>The game's bag state machine lives here; the mod uses none of it.</summary>
    public sealed class BagStateMachine
    {
    }
}

/*
 * Fifteen game actions numbered implicitly 0–14, MoveUp through Skip, so inserting one renumbers
 * every action after it.
 */
namespace BrateNo
{
    /// <summary>
    /// Abstract game action names.
    /// </summary>
    public enum GameAction
    {
        MoveUp,
        MoveLeft,
        MoveDown,
        MoveRight,
        Jump,
        Slide,
        Ability,
        Interact,
        Stats,
        Inventory,
        Map,
        Pause,
        Restart,
        Banish,
        Skip,
    }
}

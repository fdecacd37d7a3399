namespace PrineVik
{
    /// <summary>
    /// A command for Tormera's player; its value travels in cbData of WM_PLAYER_COMMAND.
    /// </summary>
    public enum PlayerCommand
    {
        Play,
        Stop,
        Pause,
        Next,
        Previous
    }

    /// <summary>
    /// Where Tormera goes when it is minimized; the value travels in cbData.
    /// </summary>
    public enum MinimizeBehavior
    {
        ToTray,
        ToTaskbar
    }
}

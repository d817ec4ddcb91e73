/*
 * Declares an action-finished callback signature and two playback state enums, of which only
 * PlayState has Transitioning.
 */
namespace MediaController.Models
{
    public delegate void InvokeActionFinishedDelegate(string actionName, object[] args);

    public enum PlayerState
    {
        Play,
        Pause,
        Stop,
    }

    public enum PlayState
    {
        Play,
        Pause,
        Stopped,
        Transitioning,
    }
}

/*
 * Lists error categories for playback operations, plus Generic and cases for unsupported formats
 * or seeking.
 */
namespace MediaController
{
    public enum StandardError
    {
        Generic,
        Play,
        Pause,
        Stop,
        Seek,
        Volume,
        Mute,
        FormatNotSupported,
        SeekNotSupported
    }
}

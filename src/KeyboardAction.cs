/*
 * Lists the playback commands that keyboard input can trigger; Play is fixed at zero and later
 * members count upward from it.
 */
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;

using System.Runtime.CompilerServices;

namespace MediaController
{
    public enum KeyboardAction
    {
        Play = 0,
        Stop,

        PreviousTrack,
        NextTrack,

        Repeat,

        FastForwardTrack,
        RewindTrack,

        VolumeUp,
        VolumeDown,

        Mute,
    }
}

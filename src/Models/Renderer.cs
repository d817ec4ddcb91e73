/*
 * Holds the descriptive details of a networked renderer device and relays calls to subscribers.
 * Update passes a state message and value through StateChanged, and InvokeActionFinished passes an
 * action name and its arguments through InvokeActionFinishedDelegate. Each call does nothing when
 * no handler is attached.
 */
using System.Net;

namespace MediaController.Models
{
    public class Renderer : Datasources.IDataProviderEvents
    {
        #region Events

        public event StateChangedDelegate StateChanged;

        /// <summary>
        /// The event shares its name with its delegate type, so inside this class the name refers
        /// to the event.
        /// </summary>
        public event InvokeActionFinishedDelegate InvokeActionFinishedDelegate;

        #endregion

        #region Properties

        public string UniqueDeviceName { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string ModelName { get; set; }

        public string ModelNumber { get; set; }

        public bool Streaming { get; set; }

        public IPAddress IPAddress { get; set; }

        #endregion

        #region Event Methods

        public void Update(string message, string value)
        {
            // If there are handlers attached to the event
            if (StateChanged != null)
            {
                StateChanged(message, value);
            }
        }

        public void InvokeActionFinished(string actionName, object[] args)
        {
            if (InvokeActionFinishedDelegate != null)
            {
                InvokeActionFinishedDelegate(actionName, args);
            }
        }
        #endregion
    }
}

/*
 * Receives message/value status updates and notices that a named action finished, with its
 * arguments.
 */
using MediaController.Models;

namespace MediaController.Datasources
{
    public interface IDataProviderEvents
    {
        void Update(string message, string value);
        void InvokeActionFinished(string actionName, params object[] args);
    }
}

/*
 * Callback signature matching IDataProviderEvents.Update: a status message and its value.
 */
namespace MediaController.Models
{
    public delegate void StateChangedDelegate(string message, string value);
}

/*
 * Receives notices as media servers and renderers appear or disappear, each carrying its model
 * object.
 */
using MediaController.Models;

namespace MediaController.Datasources
{
    public interface IDataProviderCallback
    {
        void ServerAdded(Server server);
        void ServerRemoved(Server server);

        void RendererAdded(Renderer renderer);
        void RendererRemoved(Renderer renderer);
    }
}

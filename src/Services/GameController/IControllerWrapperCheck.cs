/*
 * Contract for polling a controller once to refresh its button and connection state.
 */
using System.Threading.Tasks;

namespace Galroza.Services.GameController
{
    public interface IControllerWrapperCheck
    {
        Task CheckState();
    }
}

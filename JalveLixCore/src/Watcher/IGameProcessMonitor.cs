/*
 * Reports through a single method whether the game process is running.
 */
namespace JalveLix.Core.Watcher;

public interface IGameProcessMonitor
{
    bool IsRunning();
}

/*
 * Service states as getState reports them to callers.
 */
namespace SoldaRa
{
    enum ServiceState
    {
        UNKNOW,
        WAITING,
        ERROR,
        RUNNING,
        STOPPED,
        UNINSTALLED
    };
}

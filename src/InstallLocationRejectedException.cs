/*
 * An exception type with no message, data or constructor arguments.
 */
namespace BrameZo;

internal sealed class InstallLocationRejectedException : Exception
{
    public InstallLocationRejectedException()
    {
    }
}

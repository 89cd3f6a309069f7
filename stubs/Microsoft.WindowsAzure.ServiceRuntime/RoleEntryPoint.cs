// Stand-in for the Windows Azure role runtime's entry point of a role.
namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public abstract class RoleEntryPoint
    {
        public virtual bool OnStart()
        {
            return true;
        }
    }
}

/*
 * Azure role entry point whose startup simply returns the base RoleEntryPoint result.
 */
using Microsoft.WindowsAzure.ServiceRuntime;

namespace OpenData.Front
{
    public class WebRole : RoleEntryPoint
    {

        public override bool OnStart()
        {
            return base.OnStart();
        }
    }
}

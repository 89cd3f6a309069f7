/*
 * Lazily builds one process-wide Unity container using double-checked locking on a private lock
 * object. The Azure configuration service is registered in it only when the code runs inside an
 * Azure role.
 */
using System;
using Unity;
using Microsoft.WindowsAzure.ServiceRuntime;
using OpenData.Services;

namespace OpenData.Front.Bootstrapper
{
    public class UnityRoot
    {       
        private static IUnityContainer _container;
        private static readonly object _syncRoot = new Object();       

        /// <summary>
        /// The private constructor keeps instances from being created, so all access goes through
        /// the static Container property.
        /// </summary>
        private UnityRoot()
        {           
        }

        public static IUnityContainer Container
        {
            get
            {
                if (_container == null)
                {
                    lock (_syncRoot)
                    {
                        if (_container == null)
                        {
                            _container = new UnityContainer();

                            InitializeRootContainer();
                        }
                    }
                }

                return _container;
            }
        }

        private static void InitializeRootContainer()
        {              
            // Outside an Azure role environment, no IConfigurationService mapping is added here.
            if (RoleEnvironment.IsAvailable)
            {
                _container.RegisterType<IConfigurationService, AzureConfigurationService>();
            }
        }
    }
}

/*
 * Lets MVC build controllers by resolving the requested type from a Unity container, so controller
 * constructor dependencies come from its registrations.
 */
namespace OpenData.Tools.Mvc
{
    using System;
    using System.Web.Mvc;
    using System.Web.Routing;
    using Unity;

    public class UnityControllerActivator : IControllerActivator
    {
        private readonly IUnityContainer _unityContainer;

        public UnityControllerActivator(IUnityContainer unityContainer)
        {
            _unityContainer = unityContainer;
        }

        public IController Create(RequestContext requestContext, Type controllerType)
        {
            // Returns null when the resolved object is not an IController.
            return _unityContainer.Resolve(controllerType) as IController;
        }
    }
}

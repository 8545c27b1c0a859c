/*
 * OWIN startup that maps every controller to {controller}/{action}/{id}/{name} and adds an
 * Access-Control-Allow-Origin header for any origin to each response.
 */
using System.Web.Http;
using Owin;
using LormeDor.Front.Branorex.Extra;

namespace LormeDor.Front.Branorex.WaiterApi
{
    class IikoWaiterApi
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            var config = new HttpConfiguration();
            config.Routes.MapHttpRoute("DefaultApi", "{controller}/{action}/{id}/{name}",
                new {id = RouteParameter.Optional, name = RouteParameter.Optional});
            // Added before UseWebApi so the header is set before Web API handles the request.
            appBuilder.Use((context, next) =>
            {
                context.Response.Headers["Access-Control-Allow-Origin"] = "*";
                return next();
            });
            appBuilder.UseWebApi(config);
        }
    }
}

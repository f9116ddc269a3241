// Stand-in for ElectronNET's request authentication: under Electron only the host's window may
// call the web host; here a browser is the window, so every request is let through.
using Microsoft.AspNetCore.Http;

namespace ElectronNET.AspNet.Services
{
    public interface IElectronAuthenticationService
    {
    }

    public sealed class ElectronAuthenticationService : IElectronAuthenticationService
    {
    }
}

namespace ElectronNET.AspNet.Middleware
{
    public sealed class ElectronAuthenticationMiddleware(RequestDelegate next)
    {
        public Task InvokeAsync(HttpContext context) => next(context);
    }
}

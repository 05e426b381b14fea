/*
 * Creates a new EldeDorResourceHandler for each request, bound to the requesting browser.
 */
using CefSharp;

namespace eldeDor.InternalPages;

internal sealed class EldeDorSchemeHandlerFactory : ISchemeHandlerFactory
{
    public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request) =>
        new EldeDorResourceHandler(browser);
}

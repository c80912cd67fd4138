using ObtaRel.StationManager.Client.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace ObtaRel.StationManager.Client;

/// <summary>
/// Root component. Router searches this assembly for routable components. Matched pages render in
/// MainLayout, and an unknown address shows a short notice in the same layout.
/// </summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(App).Assembly);
        // RouteView receives the RouteData of each navigation and applies MainLayout to every page
        // that does not declare its own layout.
        builder.AddComponentParameter(2, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(3);
            found.AddComponentParameter(4, "RouteData", routeData);
            found.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
            found.CloseComponent();
        }));
        builder.AddComponentParameter(6, "NotFound", (RenderFragment)(notFound =>
        {
            notFound.OpenComponent<LayoutView>(7);
            notFound.AddComponentParameter(8, "Layout", typeof(MainLayout));
            notFound.AddComponentParameter(9, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(10, "<p>Sorry, there is nothing at this address.</p>")));
            notFound.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

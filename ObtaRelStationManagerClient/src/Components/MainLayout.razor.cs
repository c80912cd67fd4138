using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObtaRel.StationManager.Client.Components;

public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<nav class=\"top-nav\"><strong>Station Manager</strong>\n    <a href=\"/stations\">Stations</a>\n    <a href=\"/customers\">Customers</a>\n    <a href=\"/system\">System</a></nav>\n");
        builder.OpenElement(1, "main");
        builder.AddAttribute(2, "class", "page");
        // Body is the page content supplied by RouteView or LayoutView in App. It renders inside
        // main, below the fixed navigation links.
        builder.AddContent(3, Body);
        builder.CloseElement();
    }
}

// Stand-in for RhinoCommon: Rhino supplies the Eto platform to its plug-ins; here a headless Eto platform
// takes its place. Every Eto handler interface gets a HeadlessHandler (a DispatchProxy that keeps values).
using Eto;

namespace Rhino.Hosting;

internal sealed class HeadlessPlatform : Platform
{
    public HeadlessPlatform()
    {
        foreach (var type in typeof(Platform).Assembly.GetExportedTypes())
        {
            var handlerType = type.IsInterface && type.Name.EndsWith("Handler") ? type
                : (Attribute.GetCustomAttribute(type, typeof(HandlerAttribute), false) as HandlerAttribute)?.Type;
            if (handlerType is { IsInterface: true })
                Add(handlerType, () => HeadlessHandler.Create(handlerType));
        }
    }

    public override string ID => "Headless";

    public override bool IsDesktop => true;
}

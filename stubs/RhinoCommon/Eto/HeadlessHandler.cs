// Stand-in for RhinoCommon: the handler behind every Eto widget in Rhino's (here headless) Eto platform.
// Properties keep what was set; a changed value raises the widget's On<Name>Changed callback, as a
// native control would; window, web view and application calls go to HostUi.
using System.Buffers.Binary;
using System.Reflection;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.Hosting;

internal class HeadlessHandler : DispatchProxy
{
    internal readonly Dictionary<string, object?> Values = new(StringComparer.OrdinalIgnoreCase);
    internal readonly List<string> Scripts = [];
    internal string? Html;
    internal Uri? PendingLoad;

    internal static object Create(Type handlerType) => Create(handlerType, typeof(HeadlessHandler));

    internal static HeadlessHandler Of(Widget widget) => (HeadlessHandler)widget.Handler;

    Widget? Widget => Values.GetValueOrDefault("Widget") as Widget;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        args ??= [];
        var (name, type) = (method!.Name, method.ReturnType);
        switch (name)
        {
            // Runs the action at once on the calling thread and returns only when it ends, whereas
            // Eto's AsyncInvoke queues it for the UI thread and returns straight away.
            case "Invoke" or "AsyncInvoke" when args is [Action action]:
                action();
                return null;
            // ShowModal returns as soon as HostUi has shown and closed the dialog, unlike a
            // desktop Eto platform, where it blocks until the user closes it.
            case "Show" or "ShowModal" or "ShowModalAsync" when Widget is Window window:
                HostUi.Show(window);
                return Default(type, name);
            case "Close" when Widget is Window window && args.Length == 0:
                HostUi.Close(window);
                return null;
            case "LoadHtml" when Widget is WebView view:
                Html = (string?)args[0];
                HostUi.Load(view, (Uri?)args[1] ?? new Uri("about:blank"));
                return null;
            case "set_Url" when Widget is WebView view:
                Values["Url"] = args[0];
                HostUi.Load(view, (Uri)args[0]!);
                return null;
            // The script is only recorded, never run: ExecuteScript gives an empty string and
            // ExecuteScriptAsync a completed task holding one, whereas Eto's web view returns the
            // script's result.
            case "ExecuteScript" or "ExecuteScriptAsync":
                Scripts.Add((string)args[0]!);
                return Default(type, name);
            case "get_Screen" or "get_PrimaryScreen":
                return HostUi.Screen;
            case "get_Screens":
                return new[] { HostUi.Screen };
            case "Create":
                Created(method.GetParameters(), args);
                return null;
        }
        if (name.StartsWith("get_") && args.Length == 0)
            return Values.TryGetValue(name[4..], out var value) && value is not null && type.IsInstanceOfType(value)
                ? value : Values[name[4..]] = Default(type, name[4..]);
        if (name.StartsWith("set_") && args.Length == 1)
            Set(name[4..], args[0]);
        return Default(type, name);
    }

    void Set(string name, object? value)
    {
        var changed = !Equals(Values.GetValueOrDefault(name), value);
        Values[name] = value;
        if (name == "Size" && value is Size size)
            (Values["Width"], Values["Height"]) = (size.Width, size.Height);
        else if (name is "Width" or "Height" && Values.GetValueOrDefault("Size") is Size old)
            Values["Size"] = name == "Width" ? old with { Width = (int)value! } : old with { Height = (int)value! };
        if (changed && Widget is { } widget && ((ICallbackSource)widget).Callback is { } callback)
            callback.GetType().GetInterfaces().SelectMany(i => i.GetMethods())
                .FirstOrDefault(m => m.Name == (name == "SelectedRows" ? "OnSelectionChanged" : $"On{name}Changed") && m.GetParameters() is [_, { ParameterType: var e }] && e == typeof(EventArgs))
                ?.Invoke(callback, [widget, EventArgs.Empty]);
    }

    // Create(...) of images, fonts and the like: keep the arguments; an image keeps its pixel size.
    void Created(ParameterInfo[] parameters, object?[] args)
    {
        for (var i = 0; i < args.Length; i++)
            Values[parameters[i].Name!] = args[i];
        if (args is [string path] && File.Exists(path))
            using (var file = File.OpenRead(path)) Values["Size"] = ImageSize(file);
        else if (args is [Stream stream])
            Values["Size"] = ImageSize(stream);
        else if (Values.GetValueOrDefault("width") is int width && Values.GetValueOrDefault("height") is int height)
            Values["Size"] = new Size(width, height);
    }

    // Width and height from a PNG header; other formats keep an empty size.
    static Size ImageSize(Stream stream)
    {
        var header = new byte[24];
        if (stream.ReadAtLeast(header, 24, false) < 24 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
            return Size.Empty;
        return new(BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)),
            BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
    }

    static object? Default(Type type, string name) => type switch
    {
        _ when type == typeof(void) => null,
        _ when type == typeof(string) => "",
        _ when type == typeof(int) => name is "SelectedIndex" ? -1 : 0,
        _ when type == typeof(bool) => name is "Enabled" or "Visible",
        _ when type == typeof(double) => name switch { "Opacity" or "Increment" => 1.0, "MaxValue" => double.MaxValue, "MinValue" => double.MinValue, _ => 0.0 },
        _ when type == typeof(float) => name is "LogicalPixelSize" ? 1f : 0f,
        _ when type == typeof(Font) => new Font(SystemFont.Default, 9),
        _ when type == typeof(Task) => Task.CompletedTask,
        { IsGenericType: true } when type.GetGenericTypeDefinition() == typeof(Task<>) =>
            typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GenericTypeArguments).Invoke(null, [Default(type.GenericTypeArguments[0], name)]),
        { IsGenericType: true } when type.GetGenericTypeDefinition() == typeof(IEnumerable<>) => Array.CreateInstance(type.GenericTypeArguments[0], 0),
        { IsValueType: true } => Activator.CreateInstance(type),
        _ => null,
    };
}

// Stand-in for RhinoCommon: Rhino.UI.RhinoEtoApp, Rhino's Eto application; its main window is one headless Eto Form.
using Rhino.Hosting;

namespace Rhino.UI;

public static class RhinoEtoApp
{
    /// <summary>The main window (of the document's Rhino window): the stand-in's headless main form.</summary>
    public static Eto.Forms.Window MainWindowForDocument(RhinoDoc doc)
    {
        HostUi.Initialize();
        return HostUi.MainWindow;
    }
}

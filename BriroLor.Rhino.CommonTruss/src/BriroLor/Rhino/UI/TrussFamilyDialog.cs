using BriroLor.Core.Assemblies;
using Eto.Drawing;
using Eto.Forms;

namespace BriroLor.Rhino.UI;

/// <summary>
/// Modal choice of a truss family: one button per entry of <see cref="TrussFamilyCatalog.All"/>,
/// with its picture. Choosing one sets <see cref="SelectedFamilyId"/> and closes; Cancel leaves it
/// null.
/// </summary>
internal sealed class TrussFamilyDialog : Dialog
{
    private const int Columns = 4;

    public TrussFamilyDialog(BriroLorPlugIn plugIn)
    {
        Title = "BriroLor Truss Family";
        Resizable = true;
        // The pictures ship next to the plug-in assembly, under Assets/Families.
        string imageFolder = Path.Combine(
            Path.GetDirectoryName(plugIn.GetType().Assembly.Location) ?? string.Empty, "Assets", "Families");

        var grid = new TableLayout { Spacing = new Size(6, 6), Padding = 6 };
        TableRow? row = null;
        foreach (TrussFamilyDefinition family in TrussFamilyCatalog.All)
        {
            if (row is null || row.Cells.Count == Columns)
            {
                grid.Rows.Add(row = new TableRow());
            }

            var button = new Button
            {
                ID = family.Id,
                Text = family.DisplayName,
                Image = LoadImage(Path.Combine(imageFolder, family.ImageFile)),
                ImagePosition = ButtonImagePosition.Above
            };
            button.Click += (_, _) => { SelectedFamilyId = family.Id; Close(); };
            row.Cells.Add(button);
        }

        var cancel = new Button { ID = "cancel", Text = "Cancel" };
        cancel.Click += (_, _) => { SelectedFamilyId = null; Close(); };
        AbortButton = cancel;
        Content = new TableLayout
        {
            Padding = 10,
            Spacing = new Size(6, 6),
            Rows =
            {
                new TableRow(new Scrollable { Content = grid, Height = 560 }) { ScaleHeight = true },
                new TableLayout(new TableRow(null, cancel))
            }
        };
    }

    /// <summary>The chosen family's id, or null when the dialog was cancelled or closed.</summary>
    public string? SelectedFamilyId { get; private set; }

    /// <summary>A missing picture leaves the button without an image.</summary>
    private static Image? LoadImage(string path) => File.Exists(path) ? new Bitmap(path) : null;
}

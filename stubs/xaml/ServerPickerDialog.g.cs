// Stand-in for the code the WinUI XAML compiler generates from SyveZa/src/Views/ServerPickerDialog.xaml
// (ServerPickerDialog.g.i.cs): InitializeComponent and one field per x:Name, typed as its element.
// Compiled only off Windows, where the XAML compiler cannot run; a Windows build uses the
// generated code instead. It must follow the .xaml file: same x:Class, same names and types.
#nullable disable
#pragma warning disable CS0169, CS0649

namespace SyveZa.Views;

partial class ServerPickerDialog
{
    private global::Microsoft.UI.Xaml.Controls.StackPanel PickerContent;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ModeHeader;
    private global::Microsoft.UI.Xaml.Controls.Button AutoRow;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AutoTitle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AutoSub;
    private global::Microsoft.UI.Xaml.Controls.FontIcon AutoCheck;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ExitHeader;
    private global::Microsoft.UI.Xaml.Controls.ListView RegionList;

    /// <summary>Off Windows there is no compiled markup to load.</summary>
    public void InitializeComponent()
    {
    }
}

// Stand-in for the code the WinUI XAML compiler generates from SyveZa/src/MainWindow.xaml
// (MainWindow.g.i.cs): InitializeComponent and one field per x:Name, typed as its element.
// Compiled only off Windows, where the XAML compiler cannot run; a Windows build uses the
// generated code instead. It must follow the .xaml file: same x:Class, same names and types.
#nullable disable
#pragma warning disable CS0169, CS0649

namespace SyveZa;

partial class MainWindow
{
    private global::Microsoft.UI.Xaml.Controls.Grid RootGrid;
    private global::Microsoft.UI.Xaml.Controls.InfoBar UpdateBar;
    private global::Microsoft.UI.Xaml.Controls.Button UpdateDownloadBtn;
    private global::Microsoft.UI.Xaml.Controls.InfoBar LegacyBar;
    private global::Microsoft.UI.Xaml.Controls.ContentControl LoginOverlay;
    private global::SyveZa.Views.LoginPage LoginPage;
    private global::Microsoft.UI.Xaml.Controls.NavigationView NavView;
    private global::Microsoft.UI.Xaml.Controls.NavigationViewItem NavConnect;
    private global::Microsoft.UI.Xaml.Controls.NavigationViewItem NavPlans;
    private global::Microsoft.UI.Xaml.Controls.NavigationViewItem NavSettings;
    private global::Microsoft.UI.Xaml.Controls.Button AccountFooterBtn;
    private global::Microsoft.UI.Xaml.Controls.FontIcon AccountGlyph;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AccountInitial;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AccountEmail;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AccountPlan;
    private global::Microsoft.UI.Xaml.Controls.Frame ContentFrame;

    /// <summary>Off Windows there is no compiled markup to load.</summary>
    public void InitializeComponent()
    {
    }
}

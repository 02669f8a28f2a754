// Stand-in for the code the WinUI XAML compiler generates from SyveZa/src/Views/PlansPage.xaml
// (PlansPage.g.i.cs): InitializeComponent and one field per x:Name, typed as its element.
// Compiled only off Windows, where the XAML compiler cannot run; a Windows build uses the
// generated code instead. It must follow the .xaml file: same x:Class, same names and types.
#nullable disable
#pragma warning disable CS0169, CS0649

namespace SyveZa.Views;

partial class PlansPage
{
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer PageScroll;
    private global::Microsoft.UI.Xaml.Controls.StackPanel PlansColumn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PlansTitle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PlansSubtitle;
    private global::Microsoft.UI.Xaml.Controls.ProgressRing PlansLoading;
    private global::Microsoft.UI.Xaml.Controls.StackPanel PlansFailedPanel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PlansFailedText;
    private global::Microsoft.UI.Xaml.Controls.Button PlansRetryBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock FeaturesText;
    private global::Microsoft.UI.Xaml.Controls.StackPanel PlansList;
    private global::Microsoft.UI.Xaml.Controls.StackPanel PayArea;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CodeHint;
    private global::Microsoft.UI.Xaml.Controls.TextBlock FooterText;
    private global::Microsoft.UI.Xaml.Controls.Button PayButton;
    private global::Microsoft.UI.Xaml.Controls.ProgressRing PayRing;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PayText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AwaitingText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock UnavailableText;
    private global::Microsoft.UI.Xaml.Controls.Border SuccessCard;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SuccessTitle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SuccessSub;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ErrorText;

    /// <summary>Off Windows there is no compiled markup to load.</summary>
    public void InitializeComponent()
    {
    }
}

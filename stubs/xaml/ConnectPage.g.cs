// Stand-in for the code the WinUI XAML compiler generates from SyveZa/src/Views/ConnectPage.xaml
// (ConnectPage.g.i.cs): InitializeComponent and one field per x:Name, typed as its element.
// Compiled only off Windows, where the XAML compiler cannot run; a Windows build uses the
// generated code instead. It must follow the .xaml file: same x:Class, same names and types.
#nullable disable
#pragma warning disable CS0169, CS0649

namespace SyveZa.Views;

partial class ConnectPage
{
    private global::Microsoft.UI.Xaml.Media.Animation.Storyboard SpinStoryboard;
    private global::Microsoft.UI.Xaml.Controls.Grid PageRoot;
    private global::Microsoft.UI.Xaml.VisualStateGroup PowerStates;
    private global::Microsoft.UI.Xaml.VisualState VisNone;
    private global::Microsoft.UI.Xaml.VisualState VisIdle;
    private global::Microsoft.UI.Xaml.VisualState VisConnecting;
    private global::Microsoft.UI.Xaml.VisualState VisConnected;
    private global::Microsoft.UI.Xaml.VisualState VisDegraded;
    private global::Microsoft.UI.Xaml.VisualState VisFailed;
    private global::Microsoft.UI.Xaml.VisualState VisLocalOffline;
    private global::Microsoft.UI.Xaml.VisualState VisCaptivePortal;
    private global::Microsoft.UI.Xaml.VisualStateGroup HintTones;
    private global::Microsoft.UI.Xaml.VisualState HintNone;
    private global::Microsoft.UI.Xaml.VisualState HintMuted;
    private global::Microsoft.UI.Xaml.VisualState HintWarning;
    private global::Microsoft.UI.Xaml.VisualState HintError;
    private global::Microsoft.UI.Xaml.VisualStateGroup LineTones;
    private global::Microsoft.UI.Xaml.VisualState LineNone;
    private global::Microsoft.UI.Xaml.VisualState LineMuted;
    private global::Microsoft.UI.Xaml.VisualState LineError;
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer HomeScroll;
    private global::Microsoft.UI.Xaml.Controls.StackPanel HomeColumn;
    private global::Microsoft.UI.Xaml.Controls.Border GraceBanner;
    private global::Microsoft.UI.Xaml.Controls.TextBlock GraceTitle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock GraceBody;
    private global::Microsoft.UI.Xaml.Controls.TextBlock HeroLabel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock HeroFlag;
    private global::Microsoft.UI.Xaml.Controls.TextBlock HeroName;
    private global::Microsoft.UI.Xaml.Controls.TextBlock HeroMeta;
    private global::Microsoft.UI.Xaml.Controls.Button ConnectBtn;
    private global::Microsoft.UI.Xaml.Shapes.Ellipse PowerDisc;
    private global::Microsoft.UI.Xaml.Controls.FontIcon PowerIcon;
    private global::Microsoft.UI.Xaml.Shapes.Ellipse PowerSpinner;
    private global::Microsoft.UI.Xaml.Media.RotateTransform SpinRotate;
    private global::Microsoft.UI.Xaml.Controls.ProgressRing PowerRingStatic;
    private global::Microsoft.UI.Xaml.Shapes.Ellipse StatusDot;
    private global::Microsoft.UI.Xaml.Controls.TextBlock StatusText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock HintText;
    private global::Microsoft.UI.Xaml.Controls.Button NodeCard;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CardFlag;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CardTitle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock CardSub;
    private global::Microsoft.UI.Xaml.Controls.StackPanel NodeLinePanel;
    private global::Microsoft.UI.Xaml.Controls.StackPanel LoadingRow;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LoadingText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock NodeLineText;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton RetryBtn;
    private global::Microsoft.UI.Xaml.Controls.ProgressRing RetrySpin;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RetryText;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton ManageDevicesBtn;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton SubscribeHintBtn;

    /// <summary>Off Windows there is no compiled markup to load.</summary>
    public void InitializeComponent()
    {
    }
}

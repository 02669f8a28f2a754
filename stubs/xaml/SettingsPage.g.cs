// Stand-in for the code the WinUI XAML compiler generates from SyveZa/src/Views/SettingsPage.xaml
// (SettingsPage.g.i.cs): InitializeComponent and one field per x:Name, typed as its element.
// Compiled only off Windows, where the XAML compiler cannot run; a Windows build uses the
// generated code instead. It must follow the .xaml file: same x:Class, same names and types.
#nullable disable
#pragma warning disable CS0169, CS0649

namespace SyveZa.Views;

partial class SettingsPage
{
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer PageScroll;
    private global::Microsoft.UI.Xaml.Controls.TextBlock TitleText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AccountHeader;
    private global::Microsoft.UI.Xaml.Controls.TextBlock EmailLabel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock EmailText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PlanLabel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock PlanText;
    private global::Microsoft.UI.Xaml.Controls.Button SignOutBtn;
    private global::Microsoft.UI.Xaml.Controls.Button DeleteBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DeleteNotice;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AccountErrorText;
    private global::Microsoft.UI.Xaml.Controls.StackPanel DevicesSection;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DevicesHeader;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DeviceCountText;
    private global::Microsoft.UI.Xaml.Controls.ProgressRing DevicesRing;
    private global::Microsoft.UI.Xaml.Controls.Button DevicesRefreshBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DevicesErrorText;
    private global::Microsoft.UI.Xaml.Controls.ItemsControl DeviceList;
    private global::Microsoft.UI.Xaml.Controls.Button ResetDevicesBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RedeemHeader;
    private global::Microsoft.UI.Xaml.Controls.TextBox RedeemBox;
    private global::Microsoft.UI.Xaml.Controls.Button RedeemBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RedeemOkText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RedeemErrorText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RoutingHeader;
    private global::Microsoft.UI.Xaml.Controls.RadioButton SmartRadio;
    private global::Microsoft.UI.Xaml.Controls.RadioButton GlobalRadio;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RoutingNote;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RegionHeader;
    private global::Microsoft.UI.Xaml.Controls.ComboBox RegionCombo;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RegionDetectedText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock RegionNote;
    private global::Microsoft.UI.Xaml.Controls.StackPanel ReconnectPanel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ReconnectText;
    private global::Microsoft.UI.Xaml.Controls.Button ReconnectBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ThemeHeader;
    private global::Microsoft.UI.Xaml.Controls.RadioButton ThemeSystemRadio;
    private global::Microsoft.UI.Xaml.Controls.RadioButton ThemeLightRadio;
    private global::Microsoft.UI.Xaml.Controls.RadioButton ThemeDarkRadio;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LanguageHeader;
    private global::Microsoft.UI.Xaml.Controls.RadioButton LanguageSystemRadio;
    private global::Microsoft.UI.Xaml.Controls.RadioButton LanguageEnRadio;
    private global::Microsoft.UI.Xaml.Controls.RadioButton LanguageZhRadio;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LanguageNote;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AdvancedHeader;
    private global::Microsoft.UI.Xaml.Controls.ToggleSwitch DiagnosticsToggle;
    private global::Microsoft.UI.Xaml.Controls.TextBlock DiagnosticsSub;
    private global::Microsoft.UI.Xaml.Controls.Button LogsBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LogsHint;
    private global::Microsoft.UI.Xaml.Controls.TextBlock LogsErrorText;
    private global::Microsoft.UI.Xaml.Controls.Button ExportBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ExportNever;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ExportResultText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock AboutHeader;
    private global::Microsoft.UI.Xaml.Controls.TextBlock VersionLabel;
    private global::Microsoft.UI.Xaml.Controls.TextBlock VersionText;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton PrivacyLink;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton TermsLink;

    /// <summary>Off Windows there is no compiled markup to load.</summary>
    public void InitializeComponent()
    {
    }
}

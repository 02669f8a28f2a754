// Stand-in for the code the WinUI XAML compiler generates from SyveZa/src/Views/LoginPage.xaml
// (LoginPage.g.i.cs): InitializeComponent and one field per x:Name, typed as its element.
// Compiled only off Windows, where the XAML compiler cannot run; a Windows build uses the
// generated code instead. It must follow the .xaml file: same x:Class, same names and types.
#nullable disable
#pragma warning disable CS0169, CS0649

namespace SyveZa.Views;

partial class LoginPage
{
    private global::Microsoft.UI.Xaml.Controls.ScrollViewer LoginScroll;
    private global::Microsoft.UI.Xaml.Controls.Grid LoginContent;
    private global::Microsoft.UI.Xaml.Controls.TextBlock TitleText;
    private global::Microsoft.UI.Xaml.Controls.TextBlock SubText;
    private global::Microsoft.UI.Xaml.Controls.TextBox EmailBox;
    private global::Microsoft.UI.Xaml.Controls.PasswordBox PasswordBox;
    private global::Microsoft.UI.Xaml.Controls.PasswordBox PasswordConfirmBox;
    private global::Microsoft.UI.Xaml.Controls.TextBlock ErrorText;
    private global::Microsoft.UI.Xaml.Controls.Button SubmitBtn;
    private global::Microsoft.UI.Xaml.Controls.ProgressRing SubmitRing;
    private global::Microsoft.UI.Xaml.Controls.HyperlinkButton ForgotBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock OrLabel;
    private global::Microsoft.UI.Xaml.Controls.Button ModeBtn;
    private global::Microsoft.UI.Xaml.Controls.TextBlock TermsLabel;

    /// <summary>Off Windows there is no compiled markup to load.</summary>
    public void InitializeComponent()
    {
    }
}

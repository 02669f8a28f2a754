// Stand-in for the code the WinUI XAML compiler generates from SyveZa/src/App.xaml
// (App.g.i.cs): InitializeComponent. No Main: the build defines DISABLE_XAML_GENERATED_MAIN and
// Program.cs holds it. Compiled only off Windows, where the XAML compiler cannot run; a Windows
// build uses the generated code instead.
#nullable disable

namespace SyveZa;

partial class App
{
    /// <summary>Off Windows there is no compiled markup to load.</summary>
    public void InitializeComponent()
    {
    }
}

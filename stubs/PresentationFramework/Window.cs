// Stand-in for WPF's PresentationFramework, which Mono lacks: only the type Window, so the connector can start.
namespace System.Windows
{
    /// <summary>
    /// Empty here, unlike WPF's Window, which has Content and ShowDialog.
    /// </summary>
    public class Window { }
}

// Stand-in for the mshtml interop assembly: HTMLDocument with focus() only, the one member 001 calls.
// It is declared as the COM interface IHTMLDocument4 (whose first method is focus), so casting the
// WebBrowser's document object to it queries the browser's document for that interface and focus()
// calls the browser's own method.
namespace mshtml
{
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("3050F69A-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface HTMLDocument
    {
        void focus();
    }
}

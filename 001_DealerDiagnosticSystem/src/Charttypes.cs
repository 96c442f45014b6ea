using System.Collections.Generic;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The guided-diagnostics chart list as the chart service sends it (JSON, read with Newtonsoft).
    /// </summary>
    public class Charttypes
    {
        public List<Charttype> charttypes { get; set; }
    }

    /// <summary>
    /// One chart of the list: the trouble code it belongs to, its chart id and its wiring picture.
    /// </summary>
    public class Charttype
    {
        public string chartid { get; set; }
        public string pcode { get; set; }
        public string wdpicresource { get; set; }
    }
}

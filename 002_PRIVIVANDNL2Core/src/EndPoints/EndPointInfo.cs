/*
 * Describes one endpoint, set once at construction. It holds a connection string, which location
 * queries sort on and ToString shows, plus an opaque object that only the endpoint class
 * interprets.
 */
namespace PRIVIVAN.DNL2.Core.EndPoints
{
    public class EndPointInfo
    {
        private string _connectionString;
        private object _endPointSpecific;

        public string ConnectionString { get { return _connectionString; } }
        public object EndPointSpecific { get { return _endPointSpecific; } }

        public EndPointInfo(string connectionString, object endPointSpecific)
        {
            _connectionString = connectionString;
            _endPointSpecific = endPointSpecific;
        }

        public override string ToString()
        {
            return "{ConnectionString=" + _connectionString + "}";
        }
    }
}

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The vehicle owner as the vehicle lookup returns it; CustomerInfo is the address block
    /// built for the report.
    /// </summary>
    public class Customer
    {
        public string Number { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Street { get; set; }
        public string Box { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string CustomerInfo { get; set; }
    }
}

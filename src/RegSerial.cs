using System;

namespace PastelCompanies.scsJService
{
    /// <summary>
    /// Reply of the licence web service's GetRegSerial call
    /// </summary>
    public class RegSerial
    {
        public string SerialNo { get; set; }
    }
}

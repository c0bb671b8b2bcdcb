// Stand-in for the converter program that the installer hands to MakeV10RegXML and MakeV9RegXML. It takes
// <path> /<style> /<xml> /<MACHINE> /<V14 app path> and writes the XML as the helper's ConvertV11RegToXML does.
using System;

namespace RegConvert
{
    class Program
    {
        static int Main(string[] args)
        {
            string[] values = new string[5];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = i > 0 && args[i].StartsWith("/") ? args[i].Substring(1) : args[i];
            }
            string result = new PastelVb6InstHelper.PastelClass().ConvertV11RegToXML(values[0], values[1], values[2], values[3], values[4]);
            Console.WriteLine(result);
            return result == values[2] ? 0 : 1;
        }
    }
}

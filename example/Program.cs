// The installer's part: creates CompaniesClass, calls the public method named by the first argument with the
// remaining arguments converted to its parameter types, and prints what the method returns.
using System;
using System.Reflection;
using PastelCompanies;

namespace example
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            MethodInfo method = typeof(CompaniesClass).GetMethod(args[0]);
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                values[i] = Convert.ChangeType(args[i + 1], parameters[i].ParameterType);
            }
            object result = method.Invoke(new CompaniesClass(), values);
            if (method.ReturnType != typeof(void))
                Console.WriteLine(result);
        }
    }
}

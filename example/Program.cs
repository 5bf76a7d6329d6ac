// The COM client's part, without COM: creates KEdGrafi directly and calls it.
// Usage: dotnet run --project example -- HOST PORT USER PASSWORD [SQL]
using System;
using System.Runtime.InteropServices;
using KEdGrafiBD;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var kedgrafi = new KEdGrafi();
            try
            {
                // Arguments are taken in the order HOST, PORT, USER, PASSWORD, then an optional
                // SQL statement.
                kedgrafi.Set_Appserver(args[0], args[1]);
                int resultado = kedgrafi.ProgramLogin(new object[] { args[2], args[3] }, out object dataOut, out string error);
                // dataOut is an object[] only when the server answered; otherwise the error text
                // is printed, because a login that cannot reach the server still returns 0 and
                // puts the message in error.
                Console.WriteLine("ProgramLogin: " + resultado + " " + (dataOut is object[] datos ? string.Join(", ", datos) : error));
                if (resultado != 0) return;
                if (args.Length > 4)
                {
                    // The statement goes alone in the array, so it carries no ?1, ?2 values; rows
                    // come back as an object[] of object[].
                    if (kedgrafi.EjecutarSQL(new object[] { args[4] }, out object filas, out string sqlError) == 0)
                    {
                        foreach (object[] fila in (object[])filas) Console.WriteLine(string.Join(" | ", fila));
                    }
                    else
                    {
                        Console.WriteLine("EjecutarSQL: " + sqlError);
                    }
                }
                Console.WriteLine("BuscarFechaServidor: " + kedgrafi.BuscarFechaServidor());
            }
            catch (COMException ex)
            {
                // Server faults and failed calls reach the client as COMException.
                Console.WriteLine("Error: " + ex.Message);
            }
            finally
            {
                // Being in finally, this closes the session also after the early return above.
                kedgrafi.Dispose();
            }
        }
    }
}

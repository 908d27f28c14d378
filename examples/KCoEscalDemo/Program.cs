// Lo que hace un programa cliente: KCoEscalDemo host puerto usuario clave [sql]
using KCoEscalBD;
using System;

// Signs in, prints the server's date and, when a SQL text follows the four arguments, runs it and
// prints its result one line per row.
KCoEscal pServidor = new KCoEscal();
pServidor.Set_Appserver(args[0], args[1]);
object pDataOut;
string pStError;
if (pServidor.ProgramLogin(new object[] { args[2], args[3] }, out pDataOut, out pStError) == 1)
{
    Console.WriteLine("Ingreso rechazado: " + pStError);
    return 1;
}
Console.WriteLine("Fecha del servidor: " + pServidor.BuscarFechaServidor());
if (args.Length > 4)
{
    if (pServidor.EjecutarSQL(new object[] { args[4] }, out pDataOut, out pStError) == 1)
    {
        Console.WriteLine("Error: " + pStError);
    }
    else
    {
        foreach (object pFila in (object[])pDataOut)
        {
            // A row of values prints joined, for example 2 | Luis; any other element prints as it
            // is.
            Console.WriteLine(pFila is object[] pValores ? string.Join(" | ", pValores) : pFila);
        }
    }
}
pServidor.Dispose();
return 0;

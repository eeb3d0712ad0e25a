// Does the Delphi MIDAS client's part: connects, logs in, runs one SQL statement and prints its rows.
// Usage: dotnet run --project src/KBpRopuiBD/Ejemplo -- HOST PORT USER PASSWORD SQL
using System;
using KBpRopuiBD;

using (KBpRopui server = new KBpRopui())
{
    server.Set_Appserver(args[0], args[1]);
    // Both calls report failure by returning 1, with the server's message in the error out
    // argument.
    if (server.ProgramLogin(new object[] { args[2], args[3] }, out object usuario, out string error) == 1)
    {
        Console.WriteLine(error);
        return 1;
    }
    if (server.EjecutarSQL(new object[] { args[4] }, out object filas, out error) == 1)
    {
        Console.WriteLine(error);
        return 1;
    }
    // The result is an array of rows, each row an object array.
    foreach (object[] fila in (object[])filas)
        Console.WriteLine(string.Join(" | ", fila));
    return 0;
}

/*
 * Reads four command-line arguments into a Proteccion, runs Valida and prints its four tokens. It
 * then prints the server date and the database that obtenerBaseDeDatos gives for the same entity
 * ID.
 */
using System;
using FENRADEX.Seguridad;

/// <summary>
/// La parte de un llamador. Argumentos: Id_Aplicacion Id_PersonaEntidad Origen InicioV2 (0/1).
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        Proteccion oProteccion = new Proteccion();
        // At least four arguments are needed, and int.Parse throws on text that is not an integer.
        oProteccion.Id_Aplicacion = int.Parse(args[0]);
        oProteccion.Id_PersonaEntidad = int.Parse(args[1]);
        oProteccion.Origen = args[2];
        // Only the exact text "1" sets InicioV2; "true" or any other value leaves it false.
        oProteccion.InicioV2 = args[3] == "1";
        oProteccion.Valida();
        Console.WriteLine("Token1: " + oProteccion.Token1);
        Console.WriteLine("Token2: " + oProteccion.Token2);
        Console.WriteLine("Token3: " + oProteccion.Token3);
        Console.WriteLine("Token4: " + oProteccion.Token4);

        clsFH_ClaseBase oClaseBase = new clsFH_ClaseBase();
        oClaseBase.ID_PersonaEntidad = oProteccion.Id_PersonaEntidad;
        Console.WriteLine("ServerGetDate: " + clsFH_ClaseBase.ServerGetDate().ToString("yyyy-MM-dd HH:mm:ss.fff"));
        Console.WriteLine("obtenerBaseDeDatos: " + oClaseBase.obtenerBaseDeDatos());
    }
}

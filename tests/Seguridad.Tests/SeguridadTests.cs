/*
 * Tests the FENRADEX.Seguridad classes against clsServidorSql, which xUnit starts once for the
 * test class through ServidorFixture. Each expected value follows from how that server answers.
 * Tokens come back as Base64 of the UTF-8 text it builds, FHL_PersonaEntidad lookups read its CSV,
 * and statements it does not know give a SQL error. clsConsulta makes base-class operations
 * callable so one object can drive a whole transaction.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using FENRADEX.Seguridad;
using Xunit;

/// <summary>
/// Levanta el sustituto de SQL Server en un puerto libre y apunta FH_ADS_CONEXION a él antes de usar la librería.
/// </summary>
public class ServidorFixture
{
    public ServidorFixture()
    {
        // Iniciar(0) returns the port the system picked, and that port goes into the connection
        // text; any User ID and Password work because the server accepts every login.
        int puerto = clsServidorSql.Iniciar(0);
        Environment.SetEnvironmentVariable("FH_ADS_CONEXION", "Data Source=127.0.0.1," + puerto + ";Initial Catalog=FH_ADS;User ID=fh;Password=fh");
    }
}

/// <summary>
/// Clase derivada como las de los llamadores de la librería.
/// </summary>
public class clsConsulta : clsFH_ClaseBase
{
    public int Numero { get; set; }
    public string Nombre { get; set; }

    /// <summary>
    /// Each member hides the inherited one with new and only calls it, so the tests can reach these
    /// operations on a clsConsulta.
    /// </summary>
    public new bool BeginTransaction() => base.BeginTransaction();
    public new DataSet GeneraSet() => base.GeneraSet();
    public new bool Commit() => base.Commit();
    public new bool Rollback() => base.Rollback();
    public new bool ConnectionClose() => base.ConnectionClose();
}

public class SeguridadTests : IClassFixture<ServidorFixture>
{
    public SeguridadTests(ServidorFixture servidor)
    {
    }

    private static string[] Decodifica(Proteccion oProteccion)
    {
        // fn_FHL_TokenOut in clsServidorSql answers with Base64 of the UTF-8 text, so decoding
        // gives back texts such as "ID_Aplicacion=7".
        return new[] { oProteccion.Token1, oProteccion.Token2, oProteccion.Token3, oProteccion.Token4 }
            .Select(t => Encoding.UTF8.GetString(Convert.FromBase64String(t))).ToArray();
    }

    [Fact]
    public void Valida_DaLosCuatroTokens()
    {
        Proteccion oProteccion = new Proteccion { Id_Aplicacion = 7, Id_PersonaEntidad = 2, Origen = "FH_GESTION", InicioV2 = true };
        oProteccion.Valida();
        // sp_FHL_Aplicacion_Consulta in clsServidorSql builds these name=value texts from the
        // parameters that arrive with an issued @TokenIn, so the assertion checks what Valida
        // sent; InicioV2 true is expected as 1.
        Assert.Equal(new[] { "ID_Aplicacion=7", "Pem_BaseDatos=FH_GESTION", "InicioV2=1", "ID_PersonaEntidad=2" }, Decodifica(oProteccion));
        // Otra vez con el mismo objeto: Origen sigue como lo dio el llamador.
        oProteccion.Valida();
        Assert.Equal(new[] { "ID_Aplicacion=7", "Pem_BaseDatos=FH_GESTION", "InicioV2=1", "ID_PersonaEntidad=2" }, Decodifica(oProteccion));

        oProteccion = new Proteccion { Id_Aplicacion = 3, Id_PersonaEntidad = 0, Origen = "" };
        oProteccion.Valida();
        // The server turns both NULL and '' into empty text after the '=', so an empty
        // Pem_BaseDatos or ID_PersonaEntidad accepts either form for an empty Origen and a zero
        // ID.
        Assert.Equal(new[] { "ID_Aplicacion=3", "Pem_BaseDatos=", "InicioV2=0", "ID_PersonaEntidad=" }, Decodifica(oProteccion));
    }

    [Fact]
    public void ServerGetDate_VieneDelServidor()
    {
        DateTime fecha = clsFH_ClaseBase.ServerGetDate();
        // SqlClient reads a SQL datetime with Kind Unspecified, and the server sends its own
        // DateTime.Now, so the value must lie within a minute of this machine's clock.
        Assert.Equal(DateTimeKind.Unspecified, fecha.Kind);
        Assert.True(Math.Abs((DateTime.Now - fecha).TotalMinutes) < 1);
    }

    [Fact]
    public void obtenerBaseDeDatos_DeLaEntidad()
    {
        // ID 1 is looked up in the server's FHL_PersonaEntidad.csv, which the test expects to hold
        // FH_GESTION. ID 0 matches no row, and the expected result is then empty text.
        Assert.Equal("FH_GESTION", new clsFH_ClaseBase { ID_PersonaEntidad = 1 }.obtenerBaseDeDatos());
        Assert.Equal("", new clsFH_ClaseBase { ID_PersonaEntidad = 0 }.obtenerBaseDeDatos());
    }

    [Fact]
    public void ValidaParametro_ArmaLaCadena()
    {
        // The value is trimmed and, for text, quoted with inner quotes doubled. Null or blank
        // input gives null, whether or not the value is text.
        Assert.Equal("Nombre = 'O''Brien'", clsFH_ClaseBase.ValidaParametro("Nombre", " O'Brien ", true));
        Assert.Equal("ID = 5", clsFH_ClaseBase.ValidaParametro("ID", " 5 ", false));
        Assert.Null(clsFH_ClaseBase.ValidaParametro("ID", null, false));
        Assert.Null(clsFH_ClaseBase.ValidaParametro("Nombre", "   ", true));
        Assert.Null(clsFH_ClaseBase.ValidaParametro("ID", "   ", false));
    }

    [Fact]
    public void ExecConResultadoStd_DaElResultadoEstandar()
    {
        clsFH_ClaseBase oBase = new clsFH_ClaseBase { Sentencia = "EXEC sp_FHL_Aplicacion_Consulta" };
        // Without @TokenIn the server issues a token and returns Error 0, which counts as success.
        Assert.True(oBase.ExecConResultadoStd());

        oBase.Sentencia = "EXEC sp_FHL_Aplicacion_Consulta @TokenIn = 'no emitido'";
        // A token the server never issued gives Error 1, and its ErrorDesc becomes
        // MensajeDeResultado.
        Assert.False(oBase.ExecConResultadoStd());
        Assert.Equal("Token de entrada no válido.", oBase.MensajeDeResultado);

        oBase.Sentencia = "DELETE FROM FHL_PersonaEntidad";
        // An unknown statement comes back as a SQL error, and its message is expected inside
        // MensajeDeResultado.
        Assert.False(oBase.ExecConResultadoStd());
        Assert.Contains("no contesta la sentencia: DELETE FROM FHL_PersonaEntidad", oBase.MensajeDeResultado);

        // BaseDeDatos de una empresa: FHL_PersonaEntidad es de FH_ADS y allí no está; el mensaje va una sola vez.
        oBase = new clsFH_ClaseBase { BaseDeDatos = "FH_NOMINA", Sentencia = "SELECT * FROM FHL_PersonaEntidad WHERE ID_PersonaEntidad = 1" };
        Assert.False(oBase.ExecConResultadoStd());
        Assert.Equal("El nombre de objeto 'FHL_PersonaEntidad' no es válido.", oBase.MensajeDeResultado);
    }

    [Fact]
    public void asignaValores_LlenaLasPropiedades()
    {
        DataTable dtb = new DataTable();
        // Numero llega como texto: solo el caso System.Int32 lo convierte a la propiedad int.
        dtb.Columns.Add("Numero", typeof(string));
        dtb.Columns.Add("Nombre", typeof(string));
        dtb.Columns.Add("SinPropiedad", typeof(string));
        dtb.Rows.Add("42", "FH_GESTION", "x");
        clsConsulta oConsulta = new clsConsulta();
        // SinPropiedad has no matching property, and asignaValores is still expected to return
        // true.
        Assert.True(oConsulta.asignaValores(dtb.Rows[0]));
        Assert.Equal(42, oConsulta.Numero);
        Assert.Equal("FH_GESTION", oConsulta.Nombre);
    }

    [Fact]
    public void Transacciones_DeClasesDerivadas()
    {
        clsConsulta oConsulta = new clsConsulta();
        Assert.True(oConsulta.BeginTransaction());
        // Con una ya abierta no inicia otra, y la abierta sigue en curso.
        Assert.False(oConsulta.BeginTransaction());
        oConsulta.Sentencia = "SELECT * FROM FHL_PersonaEntidad WHERE ID_PersonaEntidad = 1";
        // GeneraSet runs inside the open transaction; the server's row for ID 1 has Pem_BaseDatos
        // FH_GESTION.
        Assert.Equal("FH_GESTION", oConsulta.GeneraSet().Tables[0].Rows[0]["Pem_BaseDatos"]);
        Assert.True(oConsulta.Commit());
        Assert.True(oConsulta.ConnectionClose());

        // El mismo objeto inicia otra después de terminar la anterior.
        Assert.True(oConsulta.BeginTransaction());
        Assert.True(oConsulta.Rollback());

        oConsulta = new clsConsulta();
        // A new object has no transaction, so Commit fails with this message. Once
        // lanzarExcepciones is set, the same message is thrown as a plain Exception, the exact
        // type that Assert.Throws requires.
        Assert.False(oConsulta.Commit());
        Assert.Equal("No se encontró ninguna transacción iniciada.", oConsulta.MensajeDeResultado);
        oConsulta.lanzarExcepciones = true;
        Assert.Equal("No se encontró ninguna transacción iniciada.", Assert.Throws<Exception>(() => oConsulta.Commit()).Message);
    }
}

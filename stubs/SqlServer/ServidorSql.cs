// Sustituto de Microsoft SQL Server para el ejemplo y las pruebas, no el producto: habla solo lo necesario
// del protocolo TDS para System.Data.SqlClient y contesta solo las sentencias de FH_ADS que envía la librería.
// No ejecuta ningún otro SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public class clsServidorSql
{
    #region vars

    private static readonly HashSet<string> m_TokensEmitidos = new HashSet<string>();
    private static Dictionary<int, string> m_PersonaEntidad;
    private static long m_UltimaTransaccion = 0;

    #endregion vars

    public static void Main(string[] args)
    {
        int puerto = Iniciar(args.Length > 0 ? int.Parse(args[0]) : 1433);
        Console.WriteLine("Sustituto de SQL Server en 127.0.0.1:" + puerto);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Escucha en 127.0.0.1 en el puerto indicado (0 toma uno libre) y atiende cada conexión aparte.
    /// </summary>
    /// <returns>El puerto en que escucha.</returns>
    public static int Iniciar(int puerto)
    {
        m_PersonaEntidad = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "FHL_PersonaEntidad.csv")).Skip(1)
            .Select(l => l.Split(',')).ToDictionary(c => int.Parse(c[0]), c => c[1]);
        TcpListener oListener = new TcpListener(IPAddress.Loopback, puerto);
        oListener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient oCliente = await oListener.AcceptTcpClientAsync();
                _ = Task.Run(() => Atiende(oCliente));
            }
        });
        return ((IPEndPoint)oListener.LocalEndpoint).Port;
    }

    #region protocolo

    private static void Atiende(TcpClient oCliente)
    {
        long idTran = 0;
        string baseDeDatos = "FH_ADS";
        using (oCliente)
        using (NetworkStream oFlujo = oCliente.GetStream())
        {
            try
            {
                while (true)
                {
                    MemoryStream oPeticion = new MemoryStream();
                    byte[] encabezado = new byte[8];
                    do
                    {
                        oFlujo.ReadExactly(encabezado);
                        // Bit 0x08: la conexión vuelve del pool y regresa a la base de datos del inicio de sesión.
                        if ((encabezado[1] & 0x08) != 0)
                            baseDeDatos = "FH_ADS";
                        byte[] datos = new byte[(encabezado[2] << 8 | encabezado[3]) - 8];
                        oFlujo.ReadExactly(datos);
                        oPeticion.Write(datos);
                    } while ((encabezado[1] & 0x01) == 0);
                    byte[] respuesta = Contesta(encabezado[0], oPeticion.ToArray(), ref idTran, ref baseDeDatos);
                    for (int pos = 0; pos < respuesta.Length; pos += 4088)
                    {
                        int n = Math.Min(4088, respuesta.Length - pos);
                        oFlujo.Write(new byte[] { 0x04, (byte)(pos + n == respuesta.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                        oFlujo.Write(respuesta, pos, n);
                    }
                }
            }
            catch (IOException)
            { }
        }
    }

    private static byte[] Contesta(byte tipo, byte[] peticion, ref long idTran, ref string baseDeDatos)
    {
        MemoryStream oRespuesta = new MemoryStream();
        BinaryWriter w = new BinaryWriter(oRespuesta);
        int inicio = tipo == 0x01 || tipo == 0x0E ? BitConverter.ToInt32(peticion, 0) : 0;
        switch (tipo)
        {
            case 0x12:
                // PRELOGIN: solo ENCRYPTION = 2, sin cifrado.
                w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                break;
            case 0x10:
                // LOGIN7: acepta a cualquier usuario. LOGINACK con TDS 7.4.
                w.Write((byte)0xAD);
                w.Write((ushort)(10 + 2 * "FH_ADS".Length));
                w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                BVarchar(w, "FH_ADS");
                w.Write(new byte[] { 15, 0, 7, 208 });
                Done(w, 0, 0, 0);
                break;
            case 0x0E:
                // Transacción: 5 inicia, 7 confirma, 8 revierte.
                ushort tipoTran = BitConverter.ToUInt16(peticion, inicio);
                if (tipoTran == 5)
                {
                    idTran = Interlocked.Increment(ref m_UltimaTransaccion);
                    EnvChange(w, 8, idTran, 0);
                }
                else
                {
                    EnvChange(w, (byte)(tipoTran == 7 ? 9 : 10), 0, idTran);
                    idTran = 0;
                }
                Done(w, 0, 0, 0);
                break;
            default:
                // Every packet type not handled above, RPC requests included, is read as SQL text,
                // and only a type 0x01 batch has its leading ALL_HEADERS block skipped; SQL Server
                // runs an RPC request as a procedure call instead.
                Ejecuta(w, Encoding.Unicode.GetString(peticion, inicio, peticion.Length - inicio).Trim(), ref baseDeDatos);
                break;
        }
        return oRespuesta.ToArray();
    }

    /// <summary>
    /// FHL_PersonaEntidad es de FH_ADS: en otra base de datos no se encuentra. Lo demás contesta en cualquiera.
    /// </summary>
    private static void Ejecuta(BinaryWriter w, string sentencia, ref string baseDeDatos)
    {
        Match m;
        if ((m = Regex.Match(sentencia, @"^use \[(.*)\]$", RegexOptions.IgnoreCase)).Success)
        {
            // The name is taken without checking that the database exists, whereas SQL Server
            // refuses USE for a database it does not have.
            baseDeDatos = m.Groups[1].Value.Replace("]]", "]");
            Done(w, 0, 0, 0);
        }
        else if (sentencia == "SELECT GETDATE() AS [GETDATE]")
            Tabla(w, new[] { "GETDATE" }, "d", new[] { new object[] { DateTime.Now } });
        else if (!baseDeDatos.Equals("FH_ADS", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(sentencia, @"\bFHL_PersonaEntidad\b", RegexOptions.IgnoreCase))
            Error(w, "El nombre de objeto 'FHL_PersonaEntidad' no es válido.");
        else if ((m = Regex.Match(sentencia, @"^SELECT \* FROM FHL_PersonaEntidad WHERE ID_PersonaEntidad = (\d+|NULL)$", RegexOptions.IgnoreCase)).Success)
            Tabla(w, new[] { "ID_PersonaEntidad", "Pem_BaseDatos" }, "in",
                m_PersonaEntidad.Where(r => r.Key.ToString() == m.Groups[1].Value).Select(r => new object[] { r.Key, r.Value }));
        else if ((m = Regex.Match(sentencia, @"^EXEC\s+sp_FHL_Aplicacion_Consulta\b(?:\s*,?\s*@(?<n>\w+)\s*=\s*(?<v>'(?:[^']|'')*'|[^\s,']+))*$", RegexOptions.IgnoreCase)).Success)
            Tabla(w, new[] { "Error", "ErrorDesc", "TokenOut1", "TokenOut2", "TokenOut3", "TokenOut4" }, "innnnn", new[] { AplicacionConsulta(m) });
        else if ((m = Regex.Match(sentencia, @"^SELECT\s+(?:dbo\.fn_FHL_TokenOut\('(?<t>(?:[^']|'')*)',\s*\d+,\s*\d+\)\s*(?<a>\w+)\s*(?:,\s*|$))+$", RegexOptions.IgnoreCase)).Success)
            Tabla(w, m.Groups["a"].Captures.Select(c => c.Value).ToArray(), new string('n', m.Groups["a"].Captures.Count),
                new[] { m.Groups["t"].Captures.Select(c => (object)Convert.ToBase64String(Encoding.UTF8.GetBytes(c.Value.Replace("''", "'")))).ToArray() });
        else
            Error(w, "El sustituto de SQL Server no contesta la sentencia: " + sentencia);
    }

    /// <summary>
    /// sp_FHL_Aplicacion_Consulta: sin @TokenIn emite un token de un solo uso; con uno emitido lo retira y devuelve los tokens.
    /// </summary>
    private static object[] AplicacionConsulta(Match m)
    {
        Dictionary<string, string> parametros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < m.Groups["n"].Captures.Count; i++)
        {
            string valor = m.Groups["v"].Captures[i].Value;
            parametros[m.Groups["n"].Captures[i].Value] = valor.StartsWith("'") ? valor.Substring(1, valor.Length - 2).Replace("''", "'")
                : valor.Equals("null", StringComparison.OrdinalIgnoreCase) ? "" : valor;
        }
        string token;
        bool emitido;
        if (!parametros.TryGetValue("TokenIn", out token))
        {
            token = Guid.NewGuid().ToString("N");
            lock (m_TokensEmitidos) m_TokensEmitidos.Add(token);
            return new object[] { 0, "", token, "", "", "" };
        }
        lock (m_TokensEmitidos) emitido = m_TokensEmitidos.Remove(token);
        if (!emitido)
            return new object[] { 1, "Token de entrada no válido.", "", "", "", "" };
        return new object[] { 0, "", "ID_Aplicacion=" + parametros.GetValueOrDefault("ID_Aplicacion"), "Pem_BaseDatos=" + parametros.GetValueOrDefault("Pem_BaseDatos"),
            "InicioV2=" + parametros.GetValueOrDefault("InicioV2"), "ID_PersonaEntidad=" + parametros.GetValueOrDefault("ID_PersonaEntidad") };
    }

    #endregion protocolo
    #region tokens TDS

    /// <summary>
    /// COLMETADATA, un ROW por fila y DONE. Tipos: i int, n nvarchar, d datetime.
    /// </summary>
    private static void Tabla(BinaryWriter w, string[] columnas, string tipos, IEnumerable<object[]> filas)
    {
        w.Write((byte)0x81);
        w.Write((ushort)columnas.Length);
        for (int i = 0; i < columnas.Length; i++)
        {
            // UserType 0, Flags 1: admite nulos, así INTN y DATETIMN llevan su longitud en cada ROW.
            w.Write(0);
            w.Write((ushort)1);
            w.Write(tipos[i] == 'i' ? new byte[] { 0x26, 4 } : tipos[i] == 'd' ? new byte[] { 0x6F, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            BVarchar(w, columnas[i]);
        }
        long renglones = 0;
        foreach (object[] fila in filas)
        {
            w.Write((byte)0xD1);
            renglones++;
            foreach (object valor in fila)
            {
                if (valor is int)
                {
                    w.Write((byte)4);
                    w.Write((int)valor);
                }
                else if (valor is DateTime)
                {
                    DateTime fecha = (DateTime)valor;
                    w.Write((byte)8);
                    w.Write((fecha.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)(fecha.TimeOfDay.Ticks * 3 / 100000));
                }
                else
                {
                    byte[] texto = Encoding.Unicode.GetBytes((string)valor);
                    w.Write((ushort)texto.Length);
                    w.Write(texto);
                }
            }
        }
        Done(w, 0x10, 0xC1, renglones);
    }

    private static void Error(BinaryWriter w, string mensaje)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + 2 * mensaje.Length + 1 + 2 * "FH_ADS".Length + 1 + 4));
        // Every error goes out as number 50000, state 1, class 16; SQL Server reports an invalid
        // object name such as this one as error 208.
        w.Write(50000);
        w.Write(new byte[] { 1, 16 });
        w.Write((ushort)mensaje.Length);
        w.Write(Encoding.Unicode.GetBytes(mensaje));
        BVarchar(w, "FH_ADS");
        BVarchar(w, "");
        w.Write(1);
        Done(w, 0x02, 0, 0);
    }

    /// <summary>
    /// ENVCHANGE de transacción (8 inicia, 9 confirma, 10 revierte); un id 0 va vacío.
    /// </summary>
    private static void EnvChange(BinaryWriter w, byte tipo, long nuevo, long anterior)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)11);
        w.Write(tipo);
        foreach (long id in new[] { nuevo, anterior })
        {
            w.Write((byte)(id == 0 ? 0 : 8));
            if (id != 0)
                w.Write(id);
        }
    }

    private static void Done(BinaryWriter w, ushort estado, ushort comando, long renglones)
    {
        w.Write((byte)0xFD);
        w.Write(estado);
        w.Write(comando);
        w.Write(renglones);
    }

    private static void BVarchar(BinaryWriter w, string texto)
    {
        w.Write((byte)texto.Length);
        w.Write(Encoding.Unicode.GetBytes(texto));
    }

    #endregion tokens TDS
}

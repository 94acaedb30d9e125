#define DEBUG
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;

/// <summary>
/// Base for data classes. It holds one SQL text in Sentencia, runs it through GeneraSet, and keeps
/// the last outcome in Resultado and MensajeDeResultado. Failures are reported as a one-row
/// Error/ErrorDesc table unless lanzarExcepciones is set.
/// </summary>
public class clsFH_ClaseBase
{
    #region vars

    private clsDataAccess oDataAccess = new clsDataAccess();
    private string m_BaseDeDatos = "";
    public IDbTransaction oTran = null;
    public IDbConnection oConexion = null;
    private string m_Sentencia;
    private string m_MensajeDeResultado = "";
    private DataSet m_Resultado = new DataSet();
    private bool m_lanzarExcepciones = false;
    private int m_ID_PersonaEntidad = 0;
    private bool m_transaccionIniciada = false;

    #endregion vars
    #region metodos publicos
    /// <summary>
    /// Genera el set de datos dependiendo si una transacción está presente.
    /// </summary>
    /// <returns>Set de datos de resultado.</returns>
    protected DataSet GeneraSet()
    {
        DataSet oDS = new DataSet();
        // Only while a transaction is open does the query run on oConexion inside oTran. That
        // overload ignores DataBase, so the query runs in whatever database the connection is
        // using. Otherwise each call opens a new connection, and an empty or whitespace
        // BaseDeDatos falls back to FH_ADS.
        if (transaccionIniciada && oTran != null && oConexion != null)
        {
            oDataAccess.Sentencia = Sentencia;
            oDataAccess.DataBase = "FH_ADS";
            oDS = oDataAccess.GetData(oConexion, oTran);
        }
        else
        {
            oDataAccess.Sentencia = Sentencia;
            oDataAccess.DataBase = string.IsNullOrWhiteSpace(BaseDeDatos) ? "FH_ADS" : BaseDeDatos;
            oDataAccess.GetData(ref oDS);
        }
        // Resultado is replaced on every call, so values from an earlier query must be read before
        // the next GeneraSet.
        Resultado = oDS;
        return oDS;
    }

    protected bool ConnectionClose()
    {
        bool blnRegresa = false;
        if (oConexion != null && oConexion.State == ConnectionState.Open)
        {
            try
            {
                oConexion.Close();
            }
            catch (Exception ex)
            {
                generaResultado(1, ex.Message);
                blnRegresa = false;
            }
            blnRegresa = true;
        }
        else
        {
            generaResultado(1, "La conexción no está abierta.");
            blnRegresa = false;
        }
        return blnRegresa;
    }

    protected bool Commit()
    {
        return EndTran(true);
    }

    protected bool Rollback()
    {
        return EndTran(false);
    }

    private bool EndTran(bool isCommit)
    {
        bool blnRegresa = false;
        // After commit or rollback, oTran is nulled but transaccionIniciada stays true. The oTran
        // null checks here and in GeneraSet keep later calls off the finished transaction. The
        // connection is left open for ConnectionClose.
        if (transaccionIniciada && oTran != null && oConexion != null)
        {
            try
            {
                if (isCommit)
                {
                    oTran.Commit();
                }
                else
                {
                    oTran.Rollback();
                }
                oTran.Dispose();
                oTran = null;
                blnRegresa = true;
            }
            catch (Exception ex)
            {
                generaResultado(1, ex.Message);
            }
        }
        else
        {
            generaResultado(1, "No se encontró ninguna transacción iniciada.");
            blnRegresa = false;
        }
        return blnRegresa;
    }

    /// <summary>
    /// Inicia una transacción y abre la conexión.
    /// </summary>
    /// <returns>Verdadero si se pudo estable la transacción. De lo contrario falso.</returns>
    protected bool BeginTransaction()
    {
        bool blnRegresa = false;
        // If a transaction is already pending, nothing is opened and false is returned, while
        // transaccionIniciada stays true.
        if (oTran == null)
        {
            try
            {
                // Any earlier connection is disposed before it is replaced. When the
                // FH_ADS_CONEXION environment variable is set, it takes precedence over the
                // built-in connection string.
                if (oConexion != null)
                    oConexion.Dispose();
                oConexion = new System.Data.SqlClient.SqlConnection (Environment.GetEnvironmentVariable("FH_ADS_CONEXION") ?? "Password=<password>;Persist Security Info=True;User ID=<user>;Initial Catalog=FH_ADS;Data Source=203.0.113.10;Packet Size=4096;");
                oConexion.Open();
                oTran = oConexion.BeginTransaction();
                blnRegresa = true;
            }
            catch (Exception ex)
            {
                generaResultado(1, ex.Message);
                blnRegresa = false;
            }
        }
        transaccionIniciada = oTran != null;
        return blnRegresa;
    }

    /// <summary>
    /// Ejecuta un procedimiento almacenado que devuelva Error y ErrorDesc.
    /// </summary>
    /// <returns>Devuelve true si no hay error; de lo contrario, false.</returns>
    public bool ExecConResultadoStd()
    {
        bool blnRegresa = false;
        try
        {
            GeneraSet();
            // Success requires the first row of the last result table to hold Error equal to the
            // text "0". A procedure that returns data tables first and its status row last is
            // therefore read correctly.
            blnRegresa = ((Resultado != null) & (Resultado.Tables.Count > 0) & (Resultado.Tables[Resultado.Tables.Count - 1].Rows.Count > 0) & (Resultado.Tables[Resultado.Tables.Count - 1].Rows[0]["Error"].ToString() == "0"));
            MensajeDeResultado = Resultado.Tables[Resultado.Tables.Count - 1].Rows[0]["ErrorDesc"].ToString().Trim();
        }
        catch (Exception ex)
        {
            // The message is appended to any ErrorDesc already stored. When lanzarExcepciones is
            // true, generaResultado throws out of this catch.
            MensajeDeResultado += ex.Message;
            generaResultado(1, MensajeDeResultado);
        }
        return blnRegresa;
    }

    /// <remarks>La propiedad Resultado quedará generada una vez ejecutado.</remarks>
    protected void generaResultado(int Error, string ErrorDesc)
    {
        // Builds the same Error/ErrorDesc shape that ExecConResultadoStd reads, so callers can
        // inspect Resultado the same way after a local failure. Error 0 never throws; a positive
        // value throws only when lanzarExcepciones is set.
        DataTable dtb = new DataTable();
        dtb.Columns.Add("Error", typeof(System.Int32));
        dtb.Columns.Add("ErrorDesc",typeof(System.String));
        DataRow dr = dtb.NewRow();
        dr["Error"] = Error;
        dr["ErrorDesc"] = ErrorDesc;
        MensajeDeResultado = ErrorDesc;
        dtb.Rows.Add(dr);
        DataSet ds = new DataSet();
        ds.Tables.Add(dtb);
        Resultado = ds;
        if (Error > 0 && lanzarExcepciones)
        {
            throw new Exception(ErrorDesc);
        }
    }

    #endregion metodos publicos
    #region metodos estaticos

    /// <remarks>Establece siempre a la base de datos FH_ADS.</remarks>
    public static DateTime ServerGetDate()
    {
        clsFH_ClaseBase ofh_ClaseBase = new clsFH_ClaseBase();
        ofh_ClaseBase.BaseDeDatos = "FH_ADS";
        ofh_ClaseBase.Sentencia = "SELECT GETDATE() AS [GETDATE]";
        // GeneraSet runs outside the try, so connection or query errors propagate. Only a missing
        // row or a non-date value falls back to the local clock.
        ofh_ClaseBase.GeneraSet();

        try
        {
            return (DateTime)ofh_ClaseBase.Resultado.Tables[ofh_ClaseBase.Resultado.Tables.Count - 1].Rows[0]["GETDATE"];
        }
        catch
        {
            return DateTime.Now;
        }
    }

    #endregion metodos estaticos
    #region propiedades

    public string BaseDeDatos
    {
        set
        {
            m_BaseDeDatos = value;
        }
        get
        {
            return m_BaseDeDatos;
        }
    }
    public string Sentencia
    {
        set
        {
            m_Sentencia = value;
        }
        get
        {
            return m_Sentencia;
        }
    }
    public string MensajeDeResultado
    {
        set
        {
            m_MensajeDeResultado = value;
        }
        get
        {
            return m_MensajeDeResultado;
        }
    }
    public DataSet Resultado
    {
        set
        {
            m_Resultado = value;
        }
        get
        {
            return m_Resultado;
        }
    }

    /// <summary>
    /// Indica si la clase lanza error NET si algo sale mal.
    /// </summary>
    /// <value>True si lanza errores; de lo contrario false.</value>
    public bool lanzarExcepciones
    {
        get { return m_lanzarExcepciones; }
        set { m_lanzarExcepciones = value; }
    }

    /// <summary>
    /// True si hay transacción activa, false si no se ha iniciado.
    /// </summary>
    /// <value>Verdadero si ya se inició una transacción, de lo contrario falso.</value>
    public bool transaccionIniciada
    {
        get { return m_transaccionIniciada; }
        set { m_transaccionIniciada = value; }
    }

    /// <summary>
    /// ID de la PAC o EMPRESA.
    /// </summary>
    public int ID_PersonaEntidad
    {
        get
        {
            return m_ID_PersonaEntidad;
        }
        set
        {
            m_ID_PersonaEntidad = value;
        }
    }

    #endregion propiedades

    /// <summary>
    /// Utiliza el valor int del ID_PersonaEntidad y abre la conexion a la base de datos en particular para para regresar el valor de Per_BaseDatos.
    /// </summary>
    /// <returns>Regresa "" cuando ID_PersonaEntidad=0</returns>
    public string obtenerBaseDeDatos()
    {
        clsFH_ClaseBase ofh_ClaseBase = new clsFH_ClaseBase();
        ofh_ClaseBase.BaseDeDatos = "FH_ADS";
        // An ID of zero or less becomes "= NULL", which matches no row under the default ANSI null
        // handling. The read below then fails and "" is returned.
        ofh_ClaseBase.Sentencia = "SELECT * FROM FHL_PersonaEntidad WHERE ID_PersonaEntidad = " + (ID_PersonaEntidad <= 0 ? "NULL" : ID_PersonaEntidad.ToString());
        ofh_ClaseBase.GeneraSet();

        try
        {
            return ofh_ClaseBase.Resultado.Tables[ofh_ClaseBase.Resultado.Tables.Count - 1].Rows[0]["Pem_BaseDatos"].ToString().Trim();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Arma a cadena de validación: Parametro valor o Parametro 'valor'.
    /// </summary>
    /// <returns>Cadena result; de indicar los valores enviados como nulos o vacíos solo regresará null.</returns>
    public static string ValidaParametro(string Parametro, string value, bool conApostrofe)
    {
        // Null, empty and whitespace-only values all give null, so callers can leave the condition
        // out. Example: ("Campo", " a'b ", true) gives "Campo = 'a''b'"; ("Id", " 5 ", false)
        // gives "Id = 5".
        if (string.IsNullOrEmpty(value))
            return null;

        if (conApostrofe)
            return (!string.IsNullOrEmpty(value.Trim())) ? Parametro + " = '" + value.Trim().Replace("'", "''") + "'" : null;
        else
            return (!string.IsNullOrEmpty(value.Trim())) ? Parametro + " = " + value.Trim() : null;
    }

    /// <summary>
    /// Obtiene el primer set y el primer renglón del resultado y utiliza la sobrecarga asignaValores(DataRow dr).
    /// </summary>
    /// <returns>True si se asigno los valores de forma correcta en los properties; de lo contrario False.</returns>
    /// <remarks>Si no se ejecuto el metodo GeneraSet, o la propiedad Resultado no tiene valor, se responderá False.</remarks>
    public bool asignaValores()
    {
        try
        {
            // Reads the first row of the last table. No result, no table or no row gives false.
            return asignaValores(Resultado.Tables[Resultado.Tables.Count - 1].Rows[0]);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Identifica de un renglón los valores de las columnas y los asigna al la propiedad correspondiente según el nombre de la columna en el renglón indicado.
    /// </summary>
    /// <param name="dr"></param>
    /// <returns>Siempre devolverá True, y las propiedades relacionadas con el row indicado llevarán los valores correspondientes.</returns>
    public bool asignaValores(DataRow dr)
    {
        foreach (DataColumn column in dr.Table.Columns)
        {
            string sName = column.ColumnName;
            // The lookup is case-sensitive and covers only public instance properties. A column
            // with no matching property leaves pInfo null; the resulting exception is swallowed
            // below and the column is skipped.
            PropertyInfo pInfo = this.GetType().GetProperty(sName, BindingFlags.Instance | BindingFlags.Public);

            try
            {
                switch (pInfo.PropertyType.FullName)
                {
                    case "System.Double":
                        // DBNull converts to an empty string, so null numeric columns keep the
                        // property's previous value. Parsing uses the current culture.
                        if (dr[sName] != null && dr[sName].ToString().Length > 0)
                            pInfo.SetValue(this, double.Parse(dr[sName].ToString()), null);
                        break;
                    case "System.Int32":
                        if (dr[sName] != null && dr[sName].ToString().Length > 0)
                            pInfo.SetValue(this, int.Parse(dr[sName].ToString()), null);
                        break;
                    default:
                        // Other types receive the raw value. A DBNull or a value of another type
                        // makes SetValue throw, which is ignored and leaves the property
                        // unchanged.
                        pInfo.SetValue(this, dr[sName], null);
                        break;
                }
            }
            catch (Exception)
            { }
        }
        return true;
    }
}

/// <summary>
/// Runs Sentencia against SQL Server. When the FH_ADS_CONEXION environment variable is set, it
/// replaces the built-in connection string.
/// </summary>
internal class clsDataAccess
{
    #region declaraciones
    private string connectionString = Environment.GetEnvironmentVariable("FH_ADS_CONEXION") ?? "Data Source=203.0.113.10;initial catalog=FH_ADS;User id=<user>;password=<password>";
    private string m_Sentencia = "";
    private string m_DataBase = "FH_ADS";
    private bool lbo_EsDocufy = false;
    #endregion declaraciones

    public static string urlInicioSesion = "";

    public clsDataAccess()
    {
    }

    /// <remarks>Es necesario que la conexion se mantenga abierta y en la base de datos adecuada.</remarks>
    public int SQLExecute(SqlConnection osqlCon, SqlTransaction oTran)
    {
        object objResult = null ;
        using (SqlCommand sqlComm = new SqlCommand(Sentencia, osqlCon, oTran))
        {
            // CommandTimeout is in seconds.
            sqlComm.CommandTimeout = 90000;
            sqlComm.CommandType = CommandType.Text;

            // A query with no rows returns null, which Convert.ToInt32 turns into 0. A DBNull
            // first column throws InvalidCastException.
            objResult = sqlComm.ExecuteScalar();
        }
        return Convert.ToInt32(objResult);
    }

    public int SQLExecute()
    {
        object objResult = null;
        using (SqlConnection osqlCon = new System.Data.SqlClient.SqlConnection(connectionString))
        {
            osqlCon.Open();
            // The connection switches to DataBase after opening, so the catalogue in the
            // connection string is only the starting point.
            osqlCon.ChangeDatabase(DataBase);
            using (SqlCommand sqlComm = new SqlCommand(Sentencia, osqlCon))
            {
                sqlComm.CommandTimeout = 90000;
                sqlComm.CommandType = CommandType.Text;
                objResult = sqlComm.ExecuteScalar();
            }
            osqlCon.Close();
        }
        return Convert.ToInt32(objResult);
    }
    public void GetData(ref DataSet Info)
    {
        DataSet ds = new DataSet();
        // Debug.Print is compiled only when DEBUG is defined; the #define at the top of this file
        // keeps it in.
        Debug.Print(Sentencia);
        using (SqlConnection osqlCon = new System.Data.SqlClient.SqlConnection(connectionString))
        {
            using (SqlCommand sqlComm = new SqlCommand(Sentencia, osqlCon))
            {
                osqlCon.Open();
                osqlCon.ChangeDatabase(DataBase);
                sqlComm.CommandTimeout = 90000;
                System.Data.SqlClient.SqlDataAdapter sqlDA = new System.Data.SqlClient.SqlDataAdapter();
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandText = Sentencia;
                sqlDA.SelectCommand = sqlComm;
                // A statement that returns no result set leaves ds with no tables, so callers that
                // index Tables[Count - 1] fail.
                sqlDA.Fill(ds);
            }
            osqlCon.Close();
        }
        Info = ds;
    }

    /// <remarks>Requiere la base de datos ya establecida en Sentencia.</remarks>
    public DataSet GetData(IDbConnection osqlCon, IDbTransaction oTran)
    {
        IDbCommand sqlComm = new SqlCommand();
        sqlComm.CommandText = Sentencia;
        sqlComm.CommandTimeout = 9000;
        sqlComm.Connection = osqlCon;
        sqlComm.Transaction = oTran;
        IDbDataAdapter sqlDA = new SqlDataAdapter();
        sqlDA.SelectCommand = sqlComm;
        DataSet ds = new DataSet();
        // The connection must already be open when a transaction is attached. This overload does
        // not switch database, so DataBase has no effect here.
        sqlDA.Fill(ds);
        return ds;
    }

    /// <remarks>Requiere la base de datos ya establecida en Sentencia.</remarks>
    public DataSet GetData(IDbConnection osqlCon)
    {
        IDbCommand sqlComm = new SqlCommand();
        sqlComm.CommandText = Sentencia;
        sqlComm.CommandTimeout = 9000;
        sqlComm.Connection = osqlCon;
        IDbDataAdapter sqlDA = new SqlDataAdapter();
        sqlDA.SelectCommand = sqlComm;
        DataSet ds = new DataSet();
        sqlDA.Fill(ds);
        return ds;
    }


    #region Public Properties

    public bool EsDocufy
    {
        get { return lbo_EsDocufy; }
        set { lbo_EsDocufy = value; }
    }

    public string Sentencia
    {
        set
        {
            m_Sentencia = value;
        }
        get
        {
            return m_Sentencia;
        }
    }

    public string DataBase
    {
        set
        {
            m_DataBase = value;
        }
        get
        {
            return m_DataBase;
        }
    }
    #endregion
}

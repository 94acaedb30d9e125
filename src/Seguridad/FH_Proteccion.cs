using System;
using System.Data;
using System.Data.SqlClient;


namespace FENRADEX.Seguridad
{
	/// <summary>
	/// Genera los tokens para los servicios Web.
	/// </summary>

	public class Proteccion : clsFH_ClaseBase
	{
		#region Variables
		private string m_Token1 = "";
		private string m_Token2 = "";
		private string m_Token3 = "";
		private string m_Token4 = "";
		private string m_Origen = "FH_GESTION";
		private int m_ID_Aplicacion = 0;
		/// <summary>
		/// This is separate from the inherited ID_PersonaEntidad. The names differ only in case,
		/// and asignaValores matches columns case-sensitively.
		/// </summary>
		private int m_Id_PersonaEntidad = 0;
		private bool m_InicioV2 = false;
        
		#endregion

		#region Metodos Publicos

		public void Valida()
		{
			Sentencia = "EXEC sp_FHL_Aplicacion_Consulta ";
			string idPE = "0";
			string pemBD = "null";
            
			//Propiedades
			BaseDeDatos = Origen;
			//Genera el set
			DataSet oDS = GeneraSet();
			// If the first call returns no rows, only Token1 is set, to the message below; the
			// other tokens keep their values.
			if (oDS.Tables[0].Rows.Count > 0)
			{
				if (Origen.Trim().Length == 0)
					pemBD = "null";
				else
					pemBD = "'" + Origen.Replace("'", "''") + "'";
				// Zero is sent as SQL null; negative IDs are passed through unchanged.
				if(Id_PersonaEntidad == 0)
					idPE = "null";
				else
					idPE = Id_PersonaEntidad.ToString();
				Sentencia = "EXEC sp_FHL_Aplicacion_Consulta " +
					"@ID_Aplicacion  =  "	+	Id_Aplicacion.ToString() +
					",@ID_PersonaEntidad = "+idPE+
					",@TokenIn = '"			+	oDS.Tables[0].Rows[0]["TokenOut1"].ToString().Replace("'", "''")	+ "'" + 
					",@Pem_BaseDatos = "	+	pemBD + 
					",@InicioV2 = "			+	(InicioV2? "1":"0") ;
			
				oDS = GeneraSet();

				//Aqui llenamos todos los tokens que nos hace falta para continuar con el api de los ws
				Token1 = oDS.Tables[0].Rows[0]["TokenOut1"].ToString();
				Token2 = oDS.Tables[0].Rows[0]["TokenOut2"].ToString();
				Token3 = oDS.Tables[0].Rows[0]["TokenOut3"].ToString();
				Token4 = oDS.Tables[0].Rows[0]["TokenOut4"].ToString();

				// The aliases Token1 to Token4 match the property names, so asignaValores
				// overwrites the raw tokens with the converted ones. If this query yields no row,
				// the raw tokens remain.
				Sentencia = "SELECT dbo.fn_FHL_TokenOut('" + Token1.Replace("'", "''") + "', 2, 1) Token1," +
							"dbo.fn_FHL_TokenOut('" + Token2.Replace("'", "''") + "', 2, 1) Token2," +
							"dbo.fn_FHL_TokenOut('" + Token3.Replace("'", "''") + "', 2, 1) Token3," +
							"dbo.fn_FHL_TokenOut('" + Token4.Replace("'", "''") + "', 2, 1) Token4";

				oDS = GeneraSet(); 
			
				//Este metodo asigna todas las propiedades dependiendo del número de columnas con el nombre de las propiedades
				asignaValores();
			}
			else{
				Token1 = "Operacion invalida";
			}
		}

		#endregion

		#region Public Properties

        /// <summary>
        /// Nombre de la base de datos, indica a que BD se dirigira a consultar la aplicacion indicada.
        /// </summary>
		public string Origen
		{
			get
			{
				return m_Origen;
			}
			set
			{
				m_Origen = value;
			}
		}

        /// <summary>
        /// Usado para el ID de la Aplicacion de la aplicacion.
        /// </summary>
		public int Id_Aplicacion
		{
			get
			{
				return m_ID_Aplicacion;
			}
			set
			{
				m_ID_Aplicacion = value;
			}
		}

        /// <summary>
        /// ID de la compañia.
        /// </summary>
		public int Id_PersonaEntidad
		{
			get
			{
				return m_Id_PersonaEntidad;
			}
			set
			{
				m_Id_PersonaEntidad = value;
			}
		}

        /// <summary>
        /// Token para el ID de Aplicacion.
        /// </summary>
		public string Token1
		{
			get
			{
				return m_Token1;
			}
			set
			{
				m_Token1 = value;
			}
		}
        
        /// <summary>
        /// Token para la BD de Origen.
        /// </summary>
		public string Token2
		{
			get
			{
				return m_Token2;
			}
			set
			{
				m_Token2 = value;
			}
		}

        /// <summary>
        /// Token para la nueva interface.
        /// </summary>
		public string Token3
		{
			get
			{
				return m_Token3;
			}
			set
			{
				m_Token3 = value;
			}
		}

        /// <summary>
        /// Uso futuro para nuevas implementaciones. Futuros parametros de validacion.
        /// </summary>
		public string Token4
		{
			get
			{
				return m_Token4;
			}
			set
			{
				m_Token4 = value;
			}
		}

        /// <summary>
        /// Variable que indica si es la nueva interface de usuario o no. 
        /// Uso de token V2.
        /// </summary>
		public bool InicioV2
		{
			get
			{
				return m_InicioV2;
			}
			set
			{
				m_InicioV2 = value;
			}
		}

		#endregion
	}
}

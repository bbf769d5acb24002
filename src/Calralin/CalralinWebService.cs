/*
 * Serves Digicard data as XML over SOAP after matching the caller's credentials against
 * application settings, and keeps private helpers that validate outlet users and run a
 * verification lookup on personal details through stored procedures. Every database helper reads
 * the "conn" connection string, runs a stored procedure or text query with a 300-second timeout,
 * and closes its connection before returning, except the reader variant, whose caller closes it.
 * Validation results move between methods through static fields, which the validation methods fill
 * from the last result row and CleanVars resets. Each Digicard response is also saved to disk and
 * mailed before it is returned.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Web.Services;
using System.Net.Mail;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace Calralin
{
    [WebService(Namespace = " http://webservice.example/calralin/" , Name = "Calralin Webservice de Control de Acceso")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class CalralinWebService : System.Web.Services.WebService
    {
       /// <summary>
       /// Static fields belong to the class, so every service instance and request thread sees the
       /// same value and one call's writes are visible to calls running alongside it; only fields
       /// marked [ThreadStatic] get a separate copy per thread.
       /// </summary>
       public static int Zona = 0;
       public static decimal CostoEnvio = 0;
       public static decimal CostoEnvio_Moneda_Origen = 0;
       public static decimal CostoEnvio_Moneda_Destino = 0;
       public static int operador = 0;
       public static int pedido = 0;
       /// <summary>
       /// A [ThreadStatic] initializer runs only once, on the thread that initializes the class; on
       /// any other thread this field starts as null, and the bool and int ones below start as
       /// false and 0.
       /// </summary>
       [ThreadStatic]
       public static string pub = "";
       public static int Quantity = 0;
       public static int Id_Onix_Gen = 0 ;
       public static int ShipTo = 1;
       public static string domicilio_entrega = "";
       public static string codigo_postal = ""; 
       public static string provincia = ""; 
       public static string country_code = ""; 
       public static string estado_envio = "A";
       public static int tipo_envio = 0;
       public static decimal valor_envio = 0;
       public static string moneda = ""; 
       public static int peso_envio = 0;
       public static int peso_pub = 0;
       public static decimal tipo_cambio = 0;
       public static int filial = 0;
       public static decimal prod_envio = 0;
       public static string prod_moneda = "";
       public static decimal prod_tipo_cambio = 0;
       public static int modo_envio = 0;
       public static string localidad = "";
       public static string empresa = "";
       public static string contacto = "";
       public static string telefono = "";
       public static string email = "";
       public static string Moneda_Canal_Filial = "";
       public static string Moneda_Venta = "";
       public static decimal CambioProduccion_USD = 0;
       public static decimal CambioCanal_USD = 0;
       [ThreadStatic]
       public static bool ValidData = false;
       [ThreadStatic]
       public static string CountryCanal = "";
       [ThreadStatic]
       public static int OutletId = 0;
       [ThreadStatic]
       public static int UserID = 0;
       [ThreadStatic]
       public static string SoportePub = "";
       public static bool ValidPub = false;
       public static decimal AdicionalFlete = 0;
       public static decimal AdicionalSeguro = 0;
       public static decimal CostoSeguro = 0;
       public static decimal CostoFlete = 0;
       public static string MonedaEnvio = "";
       public static string strTTLDiff = "0";
       public static string[,] arrDetalle_pedidos;
       public static int iXMLReg = 0;
       public static int iRenglon = 0;

       public static bool PubAutorizadoCanal = false;
       public static bool iValidTransaction = false;
       public static bool OrderHasRows = false;
       public static int iTransactionCode = 0;
       public static string iTransactionMessage = "";
       public static int OrderNumber = 0;
       public static string xmlFileName = "";
       public static int punto_entrega = 0;

       public static int Pedido_StoreId;
       public static int Pedido_idfilialventa;
       public static int Pedido_negocio;
       public static string Pedido_tipo_pedido;
       public static int Pedido_id_filial_prod;
       public static decimal Pedido_prod_costo;
       public static string Pedido_prod_moneda;
       public static decimal Pedido_prod_tipo_cambio;
       public static decimal Pedido_tasa_prod;
       public static int Pedido_Quantity;
       public static decimal Pedido_Local_Costo;
       public static string Pedido_moneda_venta;
       public static decimal Pedido_canal_tipo_cambio;
       public static int Pedido_canal;
       public static decimal Pedido_tasa_destino;
       public static decimal Pedido_CostoEnvio_Moneda_Origen;
       public static decimal Pedido_CostoEnvio_Sumado_Moneda_Origen;
       public static decimal Pedido_CostoEnvio_Moneda_Destino;
       public static decimal Pedido_AdicionalFlete;
       public static decimal Pedido_AdicionalSeguro;
       public static decimal Pedido_CostoFlete;
       public static decimal Pedido_CostoSeguro;
       public static string Pedido_insTTLDiff;

       public static decimal CoefAjusteTCFilialOrigen;
       public static decimal CoefAjusteTCFilialProduccion;

       public static string moneda_envio;
       public static decimal valor_logistica;

       public static int Detalle_Pedido_Quantity;
       public static decimal Detalle_Pedido_tasa_editor;
       public static decimal Detalle_Pedido_Tipo_cambio_editor;


        /// <summary>
        /// Puts the order, shipping, outlet and pricing fields back to their starting values; for
        /// [ThreadStatic] fields only the calling thread's copy changes. Most become 0, "" or
        /// false, but ShipTo goes to 1, estado_envio to "A", and strTTLDiff and Pedido_insTTLDiff
        /// to "0". Id_Onix_Gen, xmlFileName, arrDetalle_pedidos, moneda_envio, valor_logistica and
        /// a few flags keep their values.
        /// </summary>
        private void CleanVars()
        {
            CalralinWebService.OrderNumber = 0;
            CalralinWebService.iTransactionCode = 0;
            CalralinWebService.iTransactionMessage = "";
            CalralinWebService.PubAutorizadoCanal = false;
            CalralinWebService.Zona = 0;
            CalralinWebService.CostoEnvio = 0;
		    CalralinWebService.CostoEnvio_Moneda_Origen = 0;
		    CalralinWebService.CostoEnvio_Moneda_Destino = 0;
		    CalralinWebService.operador = 0;
		    CalralinWebService.pedido = 0;
		    CalralinWebService.pub = "";
		    CalralinWebService.Quantity = 0;
		    CalralinWebService.ShipTo = 1;
		    CalralinWebService.domicilio_entrega = "";
		    CalralinWebService.codigo_postal = ""; 
		    CalralinWebService.provincia = ""; 
		    CalralinWebService.country_code = ""; 
		    CalralinWebService.estado_envio = "A";
		    CalralinWebService.tipo_envio = 0;
		    CalralinWebService.valor_envio = 0;
		    CalralinWebService.moneda = ""; 
		    CalralinWebService.peso_envio = 0;
		    CalralinWebService.peso_pub = 0;
		    CalralinWebService.tipo_cambio = 0;
		    CalralinWebService.filial = 0;
		    CalralinWebService.prod_envio = 0;
		    CalralinWebService.prod_moneda = "";
		    CalralinWebService.prod_tipo_cambio = 0;
		    CalralinWebService.modo_envio = 0;
		    CalralinWebService.localidad = "";
		    CalralinWebService.empresa = "";
		    CalralinWebService.contacto = "";
		    CalralinWebService.telefono = "";
		    CalralinWebService.email = "";
		    CalralinWebService.Moneda_Canal_Filial = "";
		    CalralinWebService.Moneda_Venta = "";
		    CalralinWebService.CambioProduccion_USD = 0;
		    CalralinWebService.CambioCanal_USD = 0;
		    CalralinWebService.ValidData = false;
		    CalralinWebService.CountryCanal = "";
		    CalralinWebService.OutletId = 0;
		    CalralinWebService.UserID = 0;
		    CalralinWebService.SoportePub = "";
            // This is the only instance field cleared here; every other assignment targets a
            // static.
            this.VDO3DSPendigJobs = null;
		    CalralinWebService.ValidPub = false;
		    CalralinWebService.AdicionalFlete = 0;
		    CalralinWebService.AdicionalSeguro = 0;
		    CalralinWebService.CostoSeguro = 0;
		    CalralinWebService.CostoFlete = 0;
		    CalralinWebService.MonedaEnvio = "";
		    CalralinWebService.strTTLDiff = "0";

           	CalralinWebService.tipo_envio = 0;
            CalralinWebService.codigo_postal = ""; 
            CalralinWebService.provincia = ""; 
            CalralinWebService.country_code = ""; 
            CalralinWebService.ShipTo = 1;
            CalralinWebService.localidad = "";
		    CalralinWebService.contacto = "";
		    CalralinWebService.domicilio_entrega = "";
		    CalralinWebService.telefono = "";
		    CalralinWebService.email = "";
            CalralinWebService.empresa = "";

	        CalralinWebService.Pedido_StoreId = 0;
	        CalralinWebService.OutletId = 0;
	        CalralinWebService.punto_entrega = 0;

	        // Both coefficients reset to 1, unlike the other numeric fields.
	        CalralinWebService.CoefAjusteTCFilialOrigen = 1;
	        CalralinWebService.CoefAjusteTCFilialProduccion = 1;

            CalralinWebService.Pedido_idfilialventa = 0;
            CalralinWebService.Pedido_negocio = 0;
            CalralinWebService.Pedido_tipo_pedido = "";
            CalralinWebService.Pedido_id_filial_prod = 0;
            CalralinWebService.Pedido_prod_costo = 0;
            CalralinWebService.Pedido_prod_moneda = "";
            CalralinWebService.Pedido_prod_tipo_cambio = 0;
            CalralinWebService.Pedido_tasa_prod = 0;
            CalralinWebService.Pedido_Quantity = 0;
            CalralinWebService.Pedido_Local_Costo = 0;
            CalralinWebService.Pedido_moneda_venta = "";
            CalralinWebService.Pedido_canal_tipo_cambio = 0;
            CalralinWebService.Pedido_canal = 0;
            CalralinWebService.Pedido_tasa_destino = 0;
            CalralinWebService.Pedido_CostoEnvio_Moneda_Origen = 0;
            CalralinWebService.Pedido_CostoEnvio_Moneda_Destino = 0;
            CalralinWebService.Pedido_AdicionalFlete = 0;
            CalralinWebService.Pedido_AdicionalSeguro = 0;
            CalralinWebService.Pedido_CostoFlete = 0;
            CalralinWebService.Pedido_CostoSeguro = 0;
            CalralinWebService.Pedido_insTTLDiff = "0";

            CalralinWebService.Detalle_Pedido_Quantity = 0;
            CalralinWebService.Detalle_Pedido_tasa_editor = 0;
            CalralinWebService.Detalle_Pedido_Tipo_cambio_editor = 0;

		    CalralinWebService.iXMLReg = 0;
		    CalralinWebService.iRenglon = 0;
        }


        /// <summary>
        /// Checks an outlet user for a title and support type through BGK_ValidaDatosOutlet and
        /// copies the returned flag, pub, channel country, outlet id, user id and pub support into
        /// the shared fields.
        /// </summary>
        private bool BMValidateUser(int idTitulo, int OutletId, string OutletUserId, string Password, string SoporteTipo)
        {

            // Obtiene TTL Diff
            CalralinWebService.strTTLDiff = System.Configuration.ConfigurationSettings.AppSettings["TTLDiff"].ToString();

            // Ejecuta Store Procedure de validacion de Outlets
            string[,] strParams = { { "@idTitulo", idTitulo.ToString() }, { "@Canal", OutletId.ToString() }, { "@Usuario", OutletUserId }, { "@Clave", Password }, { "@Soporte", SoporteTipo} };
            // Every value travels as text; for example, an OutletId of 42 is sent as "42" for
            // @Canal.
            DataSet oConsulta = this.VDO3SyncDataAccessSP("BGK_ValidaDatosOutlet", strParams, "Outlet");

            // Tables[0] requires the procedure to return at least one result set; with zero rows
            // the shared fields keep their current values.
            if (oConsulta.Tables[0].Rows.Count > 0)
            {
                using (DataTable tmpTable = oConsulta.Tables[0])
                {
                    // Each row overwrites the same fields, so with several rows the last one's
                    // values remain.
                    foreach (DataRow dr in tmpTable.Rows)
                    {
                        // Convert.ToBoolean on a string accepts only "True" or "False" in any
                        // letter case; text such as "1" throws FormatException.
                        CalralinWebService.ValidData = Convert.ToBoolean(dr["ValidData"].ToString());
                        CalralinWebService.pub = dr["pub"].ToString();
                        CalralinWebService.CountryCanal = dr["CountryCanal"].ToString();
                        // The OutletId parameter hides the static of the same name; the class
                        // prefix is what sends this value to the shared field, while the parameter
                        // only feeds @Canal.
                        CalralinWebService.OutletId = Convert.ToInt32(dr["OutletId"].ToString());
                        CalralinWebService.UserID = Convert.ToInt32(dr["UserID"].ToString());
                        CalralinWebService.SoportePub = dr["SoportePub"].ToString();
                    }
                }
            }
            oConsulta.Dispose();

            return CalralinWebService.ValidData;
        }


        /// <summary>
        /// Checks outlet, user name and password through BGK_ValidaUsuarios and stores the matched
        /// outlet id and user id in the shared fields; the login counts as valid only when UserID
        /// ends up above zero.
        /// </summary>
        private bool BMLoginUser(int OutletId, string OutletUserId, string Password)
        {
            // Obtiene TTL Diff
            CalralinWebService.strTTLDiff = System.Configuration.ConfigurationSettings.AppSettings["TTLDiff"].ToString();
            bool ValidLogin = false;

            // Ejecuta Store Procedure de validacion de Outlets
            string[,] strParams = { { "@Canal", OutletId.ToString() }, { "@Usuario", OutletUserId }, { "@Clave", Password}};
            DataSet oConsulta = this.VDO3SyncDataAccessSP("BGK_ValidaUsuarios", strParams, "Outlet");

            if (oConsulta.Tables[0].Rows.Count > 0)
            {
                using (DataTable tmpTable = oConsulta.Tables[0])
                {
                    foreach (DataRow dr in tmpTable.Rows)
                    {
                        CalralinWebService.OutletId = Convert.ToInt32(dr["OutletId"].ToString());
                        CalralinWebService.UserID = Convert.ToInt32(dr["UserID"].ToString());
                    }
                }
            }
            oConsulta.Dispose();

            // UserID is the shared field filled above, not a local; with no rows it keeps its
            // previous value on this thread.
            if (UserID > 0)
            {
                ValidLogin = true;
            }
            else
            {
                ValidLogin = false;
            }
            return ValidLogin;
        }


        /// <summary>
        /// Loads the expected user name, password and client id from configuration into the static
        /// Fide fields and compares all three with the caller's values; only an exact,
        /// case-sensitive match runs a query, and isFull picks the full or the differential
        /// procedure. int.Parse throws if the FideClientID setting is not a whole number.
        /// </summary>
        private DataSet CalralinDigicardDB(string username, string password, int ClientID, bool isFull)
        {
            bool ValidLogin = false;
            FideUsername = ConfigurationSettings.AppSettings["FideUsername"].ToString();
            FidePassword = ConfigurationSettings.AppSettings["FidePassword"].ToString();
            FideClientID = int.Parse(ConfigurationSettings.AppSettings["FideClientID"].ToString());            

            if (username == FideUsername && password == FidePassword && ClientID == FideClientID)
            {
                ValidLogin = true;
            }
            else
            {
                ValidLogin = false;
            }
                        
            // On a failed match this table-less DataSet is returned, so GetXml yields only an
            // empty CalralinDigicard element; a match instead returns the helper's DataSet named
            // CalralinWS with rows in a DigicardRow table.
            DataSet CalralinDS = new DataSet("CalralinDigicard");
            if (ValidLogin)
            {
                
                string[,] strParams = { { "@ClientID", ClientID.ToString() } };
                if (isFull) {
                    CalralinDS = this.VDO3SyncDataAccessSP("Calralin_Digicard_Full", strParams, "DigicardRow");
                }
                else {
                    CalralinDS = this.VDO3SyncDataAccessSP("Calralin_Digicard_Response_Diff", strParams, "DigicardRow");
                }
            }
            return CalralinDS;
        }

        /// <summary>
        /// Runs Calralin_Response with the seven personal details as string parameters; ValidLogin
        /// is set to true just above, so the query runs on every call.
        /// </summary>
        private DataSet CalralinDB(string FirstName, string SurName, string Gender, string StreetAddress, string ZipCode, string DateOfBirth, string IDNumber)
        {
            bool ValidLogin = true;
            DataSet CalralinDS = null;

            if (ValidLogin)
            {
                string[,] strParams = { { "@FirstName", FirstName }, { "@SurName", SurName }, { "@Gender", Gender }, { "@StreetAddress", StreetAddress }, { "@ZipCode", ZipCode }, { "@DateOfBirth", DateOfBirth }, { "@IDNumber", IDNumber } };
                CalralinDS = this.VDO3SyncDataAccessSP("Calralin_Response", strParams, "Outlet");
            }
            return CalralinDS;
        }

        /// <summary>
        /// Saves the XML as a new file in the configured strPath folder, then mails that file from
        /// strFrom to strTo through the strHost server, adding strBCC as a blind copy when it is
        /// not empty. Exceptions inside the try are printed to the console and go no further, and a
        /// failed save means no mail is sent.
        /// </summary>
        private void DigicardXMLLog(XmlDocument theXML, string strLogPath, bool NotifyByEmail)
        {
            string strHost = ConfigurationSettings.AppSettings["strHost"].ToString();
            string strFrom = ConfigurationSettings.AppSettings["strFrom"].ToString();
            string strTo = ConfigurationSettings.AppSettings["strTo"].ToString();
			string strSubject = ConfigurationSettings.AppSettings["strSubject"].ToString();
			string strPath =  ConfigurationSettings.AppSettings["strPath"].ToString();
			string strBCC = ConfigurationSettings.AppSettings["strBCC"].ToString();
			
			// The timestamp uses the current culture's default date format with slashes, colons
			// and spaces removed, so its shape depends on server culture; other separators such as
			// dots remain.
			string datetime = DateTime.Now.ToString();
			datetime = datetime.Replace("/", "");
			datetime = datetime.Replace(":", "");
			datetime = datetime.Replace(" ", "");
			
			// The "N" format adds 32 hex digits without hyphens, keeping names distinct when two
			// responses are logged within the same second.
			strPath = strPath + "\\" + datetime + "_" + Guid.NewGuid().ToString("N") + ".xml";
			
			try {
			    //Crea el archivo en disco local
                theXML.Save(strPath);				
				
				MailAddress fromAddress = new MailAddress(strFrom, "Servicio WebService Calralin Digicard"); 
				MailAddress toAddress = new MailAddress(strTo); 
				MailMessage message = new MailMessage(fromAddress, toAddress); 
				message.Subject = strSubject; 
				message.Body = ""; // Mono's SmtpClient sends no attachment with a null Body
	 
				if (strBCC != "") {
					MailAddress bccAddress = new MailAddress(strBCC);
					message.Bcc.Add(bccAddress);
				}
				// The attachment reads the file just saved; disposing it at the end of the block
				// releases that file.
				using (Attachment att = new Attachment(strPath)) {
					message.Attachments.Add(att);
	 
					SmtpClient smtp=new SmtpClient(); 
					smtp.Host=strHost; 
					smtp.Send(message);
					smtp.Dispose();
					message.Dispose();
				}

			} catch (Exception ex) {
				Console.WriteLine(ex.ToString());
			}
        }

        /// <summary>
        /// SOAP operation returning the differential Digicard rows as an XML document; with wrong
        /// credentials the document holds only the empty CalralinDigicard root. Any exception from
        /// logging is discarded, so the caller still gets the document.
        /// </summary>
        [WebMethod]
        public XmlDocument DigicardXMLDiferencial(string username, string password, int ClientID)
        {
            DataSet ds = this.CalralinDigicardDB(username, password, ClientID, false);
            XmlDocument theXML = new XmlDocument();
            theXML.LoadXml(ds.GetXml());
            try
            {
                this.DigicardXMLLog(theXML, "", true);
            }
            catch
            {
            }
            return theXML;
        }

        /// <summary>
        /// Same as DigicardXMLDiferencial but with isFull set, so rows come from
        /// Calralin_Digicard_Full.
        /// </summary>
        [WebMethod]
        public XmlDocument DigicardXML(string username, string password, int ClientID)
        {
            DataSet ds = this.CalralinDigicardDB(username, password, ClientID, true);
            XmlDocument theXML = new XmlDocument();
            theXML.LoadXml(ds.GetXml());
            try
            {
                this.DigicardXMLLog(theXML, "", true);
            }
            catch
            {
            }                
            return theXML;
        }

        /// <summary>
        /// Without a [WebMethod] attribute ASMX does not expose this as an operation; it returns
        /// the full DataSet with no XML conversion or file and mail log.
        /// </summary>
        public DataSet DigicardDSFull(string username, string password, int ClientID)
        {
            DataSet ds = this.CalralinDigicardDB(username, password, ClientID, true);
            return ds;
        }

        public string Verification_Request(string username, string password, string FirstName, string SurName, string Gender, string StreetAddress, string ZipCode, string DateOfBirth, string IDNumber)
        {
            DataSet ds = this.CalralinDB(FirstName, SurName, Gender, StreetAddress, ZipCode, DateOfBirth, IDNumber);
            string strTransact = ds.GetXml();

            // GetXml emits no XML declaration, so one naming ISO-8859-1 is prepended; the string
            // itself is not re-encoded here.
            strTransact = "<?xml version='1.0' encoding='ISO-8859-1'?>" + strTransact;
            return strTransact;
        }


        /// <summary>
        /// Removes every single and double quote character, e.g. it's "ok" becomes its ok; a null
        /// input makes Regex.Replace throw ArgumentNullException.
        /// </summary>
        private string RemoveQuotes(string CleanMe)
        {
            string strPattern = @"['""]";
            string strNewString = "";
            strNewString = Regex.Replace(CleanMe, strPattern, string.Empty);
            return strNewString;
        }

        /// <summary>
        /// Runs a parameterless SQL text command and returns the first column of the first row as
        /// an int. Close on a never-opened connection does nothing, and the finally block closes it
        /// even when the query throws.
        /// </summary>
        private int VDO3StringSQL(string strSQL)
        {
            SqlConnection ImpConn = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["conn"].ToString());
            try
            {
                ImpConn.Close();
            }
            catch
            {
            }
            ImpConn.Open();

            SqlCommand cmdCommand = new SqlCommand();
            cmdCommand.Connection = ImpConn;
            cmdCommand.CommandType = CommandType.Text;
            cmdCommand.CommandTimeout = 300;
            cmdCommand.CommandText = strSQL;

            int returnValue = 0;
            try
            {
                // ExecuteScalar returns null when there are no rows, which Convert.ToInt32 turns
                // into 0; a DBNull cell throws InvalidCastException instead.
                returnValue = Convert.ToInt32(cmdCommand.ExecuteScalar());
            }
            finally
            {
                ImpConn.Close();
            }

            return returnValue;
        }


        /// <summary>
        /// Runs the named procedure and buffers all its result sets into a new DataSet named
        /// CalralinWS, so the connection can close before the caller reads rows; an empty table
        /// name becomes CalralinWS.
        /// </summary>
        private DataSet VDO3SyncDataAccessSP(string strStoreName, string[,] strParams, string daTableName)
        {
            SqlConnection ImpConn = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["conn"].ToString());
            if (daTableName == "")
            {
                daTableName = "CalralinWS";
            }
            try
            {
                ImpConn.Close();
            }
            catch
            {
            }
            ImpConn.Open();

            SqlCommand cmdCommand = new SqlCommand();
            cmdCommand.Connection = ImpConn;
            cmdCommand.CommandType = CommandType.StoredProcedure;
            cmdCommand.CommandTimeout = 300;

            cmdCommand.CommandText = strStoreName;

            for (int i = 0; i < strParams.GetLength(0); i++)
            {
                // strParams holds name and value pairs, one per row; each value is sent as a
                // string and SQL Server converts it to the procedure's declared type, failing the
                // call if it cannot.
                cmdCommand.Parameters.Add(new SqlParameter(strParams[i, 0], strParams[i, 1]));
            }

            SqlDataAdapter adapter = new SqlDataAdapter(cmdCommand);
            DataSet ds = new DataSet("CalralinWS");
            try
            {
                // With several result sets, Fill names the tables daTableName, daTableName1,
                // daTableName2 and so on; callers here read Tables[0].
                adapter.Fill(ds, daTableName);
            }
            finally
            {
                ImpConn.Close();
            }

            return ds;

        }
                
        /// <summary>
        /// Like VDO3SyncDataAccessSP but returns an open SqlDataReader instead of buffering; the
        /// caller owns the reader and must close it.
        /// </summary>
        private SqlDataReader VDO3SyncDataAccessSPCF(string strStoreName, string[,] strParams, string daTableName)
        {
            SqlConnection ImpConn = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["conn"].ToString());
            if (daTableName == "")
            {
                daTableName = "CalralinWS";
            }
            try
            {
                ImpConn.Close();
            }
            catch
            {
            }
            ImpConn.Open();

            SqlCommand cmdCommand = new SqlCommand();
            cmdCommand.Connection = ImpConn;
            cmdCommand.CommandType = CommandType.StoredProcedure;
            cmdCommand.CommandTimeout = 300;

            cmdCommand.CommandText = strStoreName;

            for (int i = 0; i < strParams.GetLength(0); i++)
            {
                cmdCommand.Parameters.Add(new SqlParameter(strParams[i, 0], strParams[i, 1]));
            }
            
            SqlDataReader LectorSP = null;
            try
            {
                // CloseConnection closes the connection when the reader closes; if ExecuteReader
                // throws there is no reader, so the catch closes the connection and rethrows.
                LectorSP = cmdCommand.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                ImpConn.Close();
                throw;
            }

            return LectorSP;
        }

        /// <summary>
        /// Appends the text and a line break, creating the file when missing; FileShare.ReadWrite
        /// lets other handles use the file meanwhile, and closing the writer also closes the
        /// FileStream.
        /// </summary>
        public void VDO3XML2File(String LogFilePath, String Texto)
        {
            FileStream fs = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter writer = new StreamWriter(fs);
            writer.WriteLine(Texto);
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, leaving only this text and a line break; the
        /// bool only selects this overload over the appending one.
        /// </summary>
        public void VDO3XML2File(String LogFilePath, String Texto, bool doOverWrite)
        {
            FileStream fs = new FileStream(LogFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter writer = new StreamWriter(fs);
            writer.WriteLine(Texto);
            writer.Flush();
            writer.Close();
        }
        /// <summary>
        /// Fills the caller's DataSet and returns the same instance, so repeated calls gather
        /// several procedures' results in one place; reusing a table name appends rows to that
        /// table.
        /// </summary>
        private DataSet VDO3DatasetAddTable(DataSet theDataset, string strStoreName, string[,] strParams, string daTableName)
        {
            SqlConnection ImpConn = new SqlConnection(System.Configuration.ConfigurationSettings.AppSettings["conn"].ToString());
            if (daTableName == "")
            {
                daTableName = "CalralinWS";
            }
            try
            {
                ImpConn.Close();
            }
            catch
            {
            }
            ImpConn.Open();

            SqlCommand cmdCommand = new SqlCommand();
            cmdCommand.Connection = ImpConn;
            cmdCommand.CommandType = CommandType.StoredProcedure;
            cmdCommand.CommandTimeout = 300;

            cmdCommand.CommandText = strStoreName;

            for (int i = 0; i < strParams.GetLength(0); i++)
            {
                cmdCommand.Parameters.Add(new SqlParameter(strParams[i, 0], strParams[i, 1]));
            }

            SqlDataAdapter adapter = new SqlDataAdapter(cmdCommand);
            try
            {
                adapter.Fill(theDataset, daTableName);
            }
            finally
            {
                ImpConn.Close();
            }
            return theDataset;
        }

       /// <summary>
       /// An instance field, so unlike the statics it belongs to one service object; CleanVars sets
       /// it to null.
       /// </summary>
       public DataSet VDO3DSPendigJobs = null;

       /// <summary>
       /// Refilled from configuration on each CalralinDigicardDB call and compared there with the
       /// caller's credentials.
       /// </summary>
       public static string FideUsername = "";
       public static string FidePassword = "";
       public static int FideClientID = 0;
    }
}

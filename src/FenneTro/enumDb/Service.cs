using System.Configuration;
using System.Data;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace FenneTro.enumDb
{
	/// <summary>
	/// Client of the web service that lists the Ralvavan SQL servers; its address is the
	/// appSettings key "FenneTro.enumDb.Service" of the program's .config file.
	/// </summary>
	[WebServiceBinding( Name = "ServiceSoap", Namespace = "http://tempuri.org/" )]
	public class Service : SoapHttpClientProtocol
	{
		private static readonly string sUrl;

		/// <summary>
		/// The address is read before the SOAP classes start: under Mono they put a web
		/// configuration system in place, which hosts other than FenneTro.exe answer from
		/// machine.config alone.
		/// </summary>
		static Service()
		{
			sUrl = ConfigurationManager.AppSettings["FenneTro.enumDb.Service"];
		}

		public Service()
		{
			this.Url = sUrl;
		}

		/// <summary>
		/// The servers as a table with the columns Engine, Prefix, Connection and Site, or a table
		/// named "Error" whose first row carries the message.
		/// </summary>
		[SoapDocumentMethod( "http://tempuri.org/RalvavanSQL", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped )]
		public DataSet RalvavanSQL()
		{
			object[] results = this.Invoke( "RalvavanSQL", new object[0] );
			return (DataSet)results[0];
		}
	}

	public class AboutCompletedEventArgs : System.EventArgs
	{
	}

	public class InfomatoSQLCompletedEventArgs : System.EventArgs
	{
	}
}

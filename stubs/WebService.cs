// Stand-in for the Ralvavan web service (enumDb/Service.asmx): answers RalvavanSQL over SOAP from a server list file.
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

public static class WebService
{
	private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
	private const string Tempuri = "http://tempuri.org/";

	/// <summary>
	/// Serves until the process ends; the list file is read again for every request.
	/// </summary>
	public static HttpListener Start(string prefix, string listFile)
	{
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(prefix);
		listener.Start();
		new System.Threading.Thread(() =>
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				Answer(ctx, listFile);
			}
		}) { IsBackground = true }.Start();
		return listener;
	}

	/// <summary>
	/// The servers of the list file (Engine, Prefix, Connection, Site), or a table named "Error"
	/// whose first row says why the file can't be read.
	/// </summary>
	public static DataSet Servers(string listFile)
	{
		DataSet ds = new DataSet("Servers");
		try
		{
			ds.ReadXml(listFile);
			if (ds.Tables.Count == 0)
				throw new InvalidDataException("it lists no server");
		}
		catch (Exception e)
		{
			ds = new DataSet("Servers");
			ds.Tables.Add("Error").Columns.Add("Message");
			ds.Tables[0].Rows.Add("The list of Ralvavan servers can't be read: " + e.Message);
		}
		return ds;
	}

	private static void Answer(HttpListenerContext ctx, string listFile)
	{
		using (HttpListenerResponse response = ctx.Response)
		{
			string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
			if (!body.Contains("RalvavanSQL"))
			{
				response.StatusCode = 404;
				return;
			}
			response.ContentType = "text/xml; charset=utf-8";
			using (XmlWriter w = XmlWriter.Create(response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
			{
				w.WriteStartElement("soap", "Envelope", Soap);
				w.WriteStartElement("Body", Soap);
				w.WriteStartElement("RalvavanSQLResponse", Tempuri);
				w.WriteStartElement("RalvavanSQLResult", Tempuri);
				((IXmlSerializable)Servers(listFile)).WriteXml(w);
				w.WriteEndDocument();
			}
		}
	}
}

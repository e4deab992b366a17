using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using FenneTro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Answers the dialogs that the code under test opens on this thread: each message box is read and
/// closed with OK; each step waits until a form of its type is on top, then acts on it.
/// </summary>
sealed class Driver
{
	public readonly List<string> Messages = new List<string>();
	public readonly List<string> Titles = new List<string>();
	private readonly Queue<KeyValuePair<Type, Action<Form>>> steps = new Queue<KeyValuePair<Type, Action<Form>>>();
	private readonly HashSet<Form> answered = new HashSet<Form>();
	private bool stepping;
	private bool timedOut;
	private Exception failure;
	private DateTime deadline;

	public Driver Step<T>(Action<T> act) where T : Form
	{
		steps.Enqueue(new KeyValuePair<Type, Action<Form>>(typeof(T), f => act((T)f)));
		return this;
	}

	/// <summary>
	/// Runs act; fails when a step was left waiting for its form or a dialog had to be closed.
	/// </summary>
	public Driver Run(Action act)
	{
		deadline = DateTime.Now.AddSeconds(60);
		using (Timer timer = new Timer { Interval = 50 })
		{
			timer.Tick += Tick;
			timer.Start();
			act();
		}
		if (failure != null)
			throw new Exception("a step failed", failure);
		Assert.False(timedOut, "a dialog was left open");
		Assert.True(steps.Count == 0, steps.Count + " steps left; forms stepped on: " + string.Join(", ", Titles));
		return this;
	}

	private void Tick(object sender, EventArgs e)
	{
		Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !answered.Contains(f));
		if (top == null)
			return;
		if (top.GetType().DeclaringType == typeof(MessageBox))
		{
			answered.Add(top);
			Messages.Add((string)top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(top));
			top.BeginInvoke((MethodInvoker)delegate { top.DialogResult = DialogResult.OK; });
		}
		else if (DateTime.Now > deadline)
		{
			timedOut = true;
			top.Close();
		}
		else if (!stepping && steps.Count > 0 && steps.Peek().Key.IsInstanceOfType(top))
		{
			Action<Form> step = steps.Dequeue().Value;
			Titles.Add(top.Text);
			stepping = true;
			top.BeginInvoke((MethodInvoker)delegate
			{
				try
				{
					step(top);
				}
				catch (Exception x)
				{
					failure = failure ?? x;
					top.Close();
				}
				stepping = false;
			});
		}
	}

	public static Control Find(Form f, string name)
	{
		return f.Controls.Find(name, true)[0];
	}

	/// <summary>
	/// Fills the named text boxes in turn from pairs of name and text, then clicks OK.
	/// </summary>
	public static void Fill(Form f, params string[] pairs)
	{
		for (int i = 0; i < pairs.Length; i += 2)
			Find(f, pairs[i]).Text = pairs[i + 1];
		((Button)Find(f, "buttonOK")).PerformClick();
	}
}

/// <summary>
/// The stand-ins one test uses, in a folder of its own: a VistaDB main database, a SQL Server
/// stand-in with its main database, and on demand the web service with a server list.
/// </summary>
sealed class Stand : IDisposable
{
	private static readonly Uri ServiceUrl = new Uri(System.Configuration.ConfigurationManager.AppSettings["FenneTro.enumDb.Service"]);
	public static readonly string Schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema");
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "fennetro-" + Guid.NewGuid().ToString("N"));
	public readonly TdsServer Sql;
	private HttpListener web;

	public Stand()
	{
		Directory.CreateDirectory(Dir);
		Program.CreateVistaDB(VistaConnection, Path.Combine(Schema, "VistaDB.sql"));
		Sql = new TdsServer(Path.Combine(Dir, "sql"), 0);
		Sql.CreateDatabase("ralvavan", Path.Combine(Schema, "SQLServer.sql"));
		Sql.Start();
		FormMain.settings = new SettingsProgram();
	}

	public string VistaConnection { get { return "Data Source = '" + Path.Combine(Dir, "ralvavan.vdb") + "'"; } }
	public string SqlConnection { get { return "Data Source=127.0.0.1," + Sql.Port + ";Initial Catalog=ralvavan;User ID=admin;Password=x"; } }

	public IDbEngine Engine(string engine)
	{
		IDbEngine db = engine == "vistadb" ? (IDbEngine)new VistaEngine() : new SQLEngine();
		Assert.True(db.SetConnection(engine == "vistadb" ? VistaConnection : SqlConnection));
		db.SetDescription(engine);
		db.SetDbPicture("pcsec");
		db.SetSite("http://localhost/site");
		return FormMain.database = db;
	}

	/// <summary>
	/// Serves a list of these engines ("vistadb", "sql2005", or "down" for a server that can't be
	/// reached) at the address of the tests' .config file; null serves a list that can't be read.
	/// </summary>
	public void Serve(params string[] engines)
	{
		string list = Path.Combine(Dir, "servers.xml");
		if (engines != null)
			File.WriteAllText(list, "<Servers>" + string.Concat(engines.Select(e => "<Server><Engine>" + (e == "down" ? "sql2005" : e) + "</Engine><Prefix>pcsec</Prefix><Connection>" +
				WebUtility.HtmlEncode(e == "vistadb" ? VistaConnection : e == "down" ? "Data Source=127.0.0.1,1;Connect Timeout=2" : SqlConnection) + "</Connection><Site></Site></Server>")) + "</Servers>");
		web = WebService.Start(ServiceUrl.GetLeftPart(UriPartial.Authority) + "/", list);
	}

	public void Dispose()
	{
		if (web != null)
			web.Close();
		Sql.Stop();
		Directory.Delete(Dir, true);
	}
}

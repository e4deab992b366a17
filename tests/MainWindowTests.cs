/*
 * Exercises the parts of the main window that every screen shares: the side pane's items and
 * keyboard, the progress dialog of the server scan, the single-instance check, and the Login as
 * and Help actions. Each test gets a fresh stand with one user already created in its "vistadb"
 * engine, plus a new FormMain. Both are disposed after the test. Dialogs are answered through
 * Driver steps. Private members are reached through reflection where the test has no public way
 * in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenneTro;
using Pabo.MozBar;
using Xunit;

/// <summary>
/// What every screen needs: the side pane, the scan's progress dialog, the single instance, and
/// the Login as and Help items.
/// </summary>
public class MainWindowTests : IDisposable
{
	private readonly Stand stand = new Stand();
	private readonly FormMain main;

	/// <summary>
	/// The user is created before the window, so the Login as test finds it through the list's
	/// context menu without adding anyone.
	/// </summary>
	public MainWindowTests()
	{
		stand.Engine("vistadb").CreateUser("ann@x.org", "Ann", "Lee", "h");
		main = new FormMain();
	}

	/// <summary>
	/// The window is disposed before the stand it was built on, which is the reverse of the order
	/// the constructor made them.
	/// </summary>
	public void Dispose()
	{
		main.Dispose();
		stand.Dispose();
	}

	/// <summary>
	/// Calls a protected On method of Control by name through reflection, so the event fires as if
	/// a user had acted. If Control declares no such method, GetMethod returns null and the Invoke
	/// call throws.
	/// </summary>
	private static void Raise(Control c, string method, EventArgs e)
	{
		typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
	}

	/// <summary>
	/// Polls every 100 ms for up to 150 tries, about 15 seconds, until the file exists and holds
	/// the text. It then returns the whole file even if the text never appeared, or an empty string
	/// if the file is still missing, so the caller's assertion shows what was actually there.
	/// </summary>
	private static string WaitForFile(string file, string text)
	{
		for (int i = 0; i < 150 && !(File.Exists(file) && File.ReadAllText(file).Contains(text)); i++)
			Thread.Sleep(100);
		return File.Exists(file) ? File.ReadAllText(file) : "";
	}

	[Fact]
	public void SidePaneOpensTheClickedItemAndReturnActsOnTheSelectedOne()
	{
		main.Show();
		MozPane pane = (MozPane)main.Controls.Find("mozPane1", true)[0];
		// Only visible items are compared, in the pane's own order.
		Assert.Equal(new[] { "Edit", "Add", "Delete", "Help" }, pane.Items.Where(i => i.Visible).Select(i => i.Text));
		// pane.Items[1] indexes all items, hidden ones too. The two FormAdd steps show that it is
		// Add, and that Return on the pane acts on the selected item, which is Add again.
		Driver d = new Driver()
			.Step<FormAdd>(f => f.Close())
			.Step<FormAdd>(f => f.Close())
			.Run(() =>
			{
				Raise(pane.Items[1], "OnClick", EventArgs.Empty);
				Raise(pane, "OnKeyUp", new KeyEventArgs(Keys.Return));
			});
		// The status bar keeps the text of the last action taken.
		Assert.Equal("Add user account", main.Controls.OfType<StatusBar>().Single().Text);
	}

	[Fact]
	public void ProgressCancelStopsTheScanAndEndClosesTheDialogEvenBeforeItAppears()
	{
		// End is called before ShowDialog, yet the run must still return, so the dialog has to
		// close as soon as it is shown.
		FormProgress early = new FormProgress();
		early.End();
		new Driver().Run(() => early.ShowDialog());

		// The scan's input is one "vistadb" server at the stand's connection, and its output is an
		// empty list that the scan would fill.
		FormMain.lstWebSQL = new List<SQLProperty> { new SQLProperty { sEngine = "vistadb", sConnection = stand.VistaConnection } };
		FormMain.lstSQL = new List<IDbEngine>();
		// DoScanSQL is private and static. Binding it to a WaitCallback lets the test queue it on
		// the thread pool, with the dialog as its state argument.
		WaitCallback scan = (WaitCallback)Delegate.CreateDelegate(typeof(WaitCallback), typeof(FormMain).GetMethod("DoScanSQL", BindingFlags.NonPublic | BindingFlags.Static));
		// Cancel is clicked before the scan is queued, so the scan starts already cancelled and
		// must leave lstSQL empty.
		new Driver().Step<FormProgress>(f =>
		{
			((Button)Driver.Find(f, "buttonCancel")).PerformClick();
			ThreadPool.QueueUserWorkItem(scan, f);
		}).Run(() => new FormProgress().ShowDialog());
		Assert.Empty(FormMain.lstSQL);
	}

	[Fact]
	public void ASecondStartSaysAlreadyRunning()
	{
		// The child process gets the stand's directory as HOME, so its log is written under that
		// directory.
		string log = Path.Combine(stand.Dir, "Ralvavan Saved Files", "Personal Settings", "fennetro.log");
		Func<Process> start = () =>
		{
			// Starts the built executable from the test's base directory under mono, with its
			// output and errors redirected.
			ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FenneTro.exe")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables["HOME"] = stand.Dir;
			return Process.Start(info);
		};
		Process first = start(), second = null;
		try
		{
			// the first start has passed its own check once it logs what follows it
			Assert.Contains("Couldn't connect to web service", WaitForFile(log, "Couldn't connect"));
			// The second start is made while the first is still running, so it has to meet the
			// single-instance check.
			second = start();
			Assert.Contains("Main: Ralvavan account management already running", WaitForFile(log, "already running"));
		}
		finally
		{
			// The first instance doesn't exit on its own here, so it is always killed. The second
			// is killed only if it is still running.
			first.Kill();
			if (second != null && !second.HasExited)
				second.Kill();
		}
	}

	[Fact]
	public void LoginAsOpensTheSiteLoginPageOfTheUserAndHelpTheHelpAddress()
	{
		main.Show();
		string title = null, url = null;
		// The title and the private sUrl field are read inside the step, before the browser form
		// is closed.
		Driver d = new Driver().Step<FormWebBrowser>(f =>
		{
			title = f.Text;
			// Mono's WebBrowser has no page engine here, so it keeps no address of its own
			url = (string)typeof(FormWebBrowser).GetField("sUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
			f.Close();
		}).Run(() => VistaDBTests.List(main).ContextMenu.MenuItems[5].PerformClick());
		Assert.Equal("Login as Ann Lee <ann@x.org>", title);
		Assert.Equal("http://localhost/site/login.aspx?EMail=ann%40x.org", url);
		Assert.Empty(d.Messages);

		// A small shell script that writes its first argument to a file. BROWSER is pointed at it
		// because the test expects Help to start that command with the help address.
		string record = Path.Combine(stand.Dir, "browsed"), browser = Path.Combine(stand.Dir, "browser.sh");
		File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > " + record + "\n");
		Process.Start("chmod", "+x " + browser).WaitForExit();
		Environment.SetEnvironmentVariable("BROWSER", browser);
		main.browHelpClick();
		// echo ends its output with a newline, which is why the wait looks for "\n" and the
		// expected text ends with one.
		Assert.Equal("http://www.ralvavan.example/site/tools.shtml\n", WaitForFile(record, "\n"));
	}
}

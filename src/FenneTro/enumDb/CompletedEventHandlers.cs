namespace FenneTro.enumDb
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    public delegate void AboutCompletedEventHandler(object sender, AboutCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    public delegate void InfomatoSQLCompletedEventHandler(object sender, InfomatoSQLCompletedEventArgs e);
}

/*
 * Defines what a database engine must provide: descriptive settings, a connection string, an admin
 * password kept as hash plus hint, user records keyed by long ids, and a ScriptEvent that callers
 * can subscribe to.
 */
using System;
using System.Collections;

public interface IDbEngine
{
    event EventHandler ScriptEvent;

    void SetDescription(String description);
    String GetDescription();

    void SetSite(String site);
    String GetSite();

    Boolean SetConnection(String connection);
    String GetConnection();

    Boolean SetPassword(String hash, String hint);
    string GetPassword();
    string GetPasswordHint();
    bool isAdminPasswordSet();

    void SetDbPicture(String picture);
    String GetDbPicture();

    long CreateUser(String email, String firstname, String lastname, String hashedpwd);
    long CheckUser(String email);
    long CheckUser(String email, long uid);
    long UpdateUser(long uid, String email, String firstname, String lastname, String hashedpwd);
    long DropUser(long uid);
    /// <summary>
    /// The list is passed by ref, so an implementation may replace the caller's instance as well as
    /// fill it.
    /// </summary>
    int EnumUsers(ref ArrayList users);
}

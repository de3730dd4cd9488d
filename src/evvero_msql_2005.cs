/*
 * Wraps SQL Server administration through SMO for callers that pass zero-terminated sbyte strings.
 * It checks whether databases, logins, database roles and database users exist, and creates,
 * changes or drops them. Every method except SQLServerLoginAbleToLogin and the init and disconnect
 * pair works on the shared server object GlobalObjects.gSvr. The existence checks return 1 when
 * the object is found and 0 when it is not; they catch nothing, so SMO exceptions reach the
 * caller. The other methods return 0 on success and 1 on failure, and on failure they call
 * SQLServerDisconnectInMsqladm and pass the exception to SMOErrorHandler.
 */
using System;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

internal partial class Module1
{
    unsafe internal static int SQLServerDisconnect()
    {
        SQLServerDisconnectInMsqladm();
        return 0;
    }
    unsafe internal static int SQLServerDatabaseDoesExist(sbyte* szDatabaseName)
    {
        // Refresh the cached collection so that Contains sees databases created or dropped since
        // SMO last read the list.
        GlobalObjects.gSvr.Databases.Refresh();

        if (GlobalObjects.gSvr.Databases.Contains(new string(szDatabaseName)) == true)
        {
            return 1;
        }

        return 0;
    }
    /// <summary>
    /// The return codes are inverted compared with the existence checks: 0 means the login and
    /// password were accepted, and 1 means they were rejected. The method builds its own
    /// SQL-authenticated connection instead of using gSvr, yet a failure still disconnects the
    /// shared connection.
    /// </summary>
    unsafe internal static int SQLServerLoginAbleToLogin(sbyte* szServerInstanceName, sbyte* szLoginName, sbyte* szPassword)
    {
        ServerConnection tmpCon = new ServerConnection();
        tmpCon.ServerInstance = new string(szServerInstanceName);
        tmpCon.LoginSecure = false;
        tmpCon.Login = new string(szLoginName);
        tmpCon.Password = new string(szPassword);

        try
        {
            // Refresh forces a round trip to the server, so a bad login or password throws here.
            new Server(tmpCon).Refresh();
            return 0;
        }
        catch (Exception ex)
        {
            SQLServerDisconnectInMsqladm();
            // Passes 2 to SMOErrorHandler, where every other method passes 1.
            SMOErrorHandler(ex, 2);
            return 1;
        }
    }
    /// <summary>
    /// Returns 0 both when the database was dropped and when no database of that name existed.
    /// </summary>
    unsafe internal static int SQLServerDatabaseDelete(sbyte* szDatabaseName)
    {
        int iReturnCode = 0;
        
        try
        {
            // delete database
            
            GlobalObjects.gSvr.Databases.Refresh();

            if (GlobalObjects.gSvr.Databases.Contains(new string(szDatabaseName)) == true)
            {
                // SMO's KillDatabase ends the active connections to the database and then drops
                // it.
                GlobalObjects.gSvr.KillDatabase(new string(szDatabaseName));
            }

            iReturnCode = 0;
        }
        catch (Exception exSql)
        {
            // some error handling
            SQLServerDisconnectInMsqladm();
            SMOErrorHandler(exSql, 1);
            iReturnCode = 1;
        }

        return iReturnCode;
    }
    unsafe internal static int SQLServerLoginDoesExist(sbyte* szLoginName)
    {
        GlobalObjects.gSvr.Logins.Refresh();

        if (GlobalObjects.gSvr.Logins.Contains(new string(szLoginName)) == true)
        {
            return 1;
        }

        return 0;
    }
    unsafe internal static int SQLServerLoginCreate(sbyte* szLoginName, sbyte* szPassword, sbyte* szDatabaseName)
    {
        Login objLogin = null;
        
        try
        {
            // Creates a SQL-authenticated login with password policy checks turned off and the
            // given database as its default. If the login already exists, Create throws and the
            // method returns 1.
            objLogin = new Login(GlobalObjects.gSvr, new string(szLoginName));
            objLogin.DefaultDatabase = new string(szDatabaseName);
            objLogin.LoginType = LoginType.SqlLogin;
            objLogin.PasswordPolicyEnforced = false;
            objLogin.Create(new string(szPassword));

            return 0;
        }
        catch (Exception exSql)
        {
            // some error handling
            SQLServerDisconnectInMsqladm();
            SMOErrorHandler(exSql, 1);
            return 1;
        }
    }
    unsafe internal static int SQLServerLoginPasswordChange(sbyte* szLoginName, sbyte* szPassword)
    {
        Login objLogin = null;
        
        try
        {
            // Binds to the existing login by name, and Refresh loads its state from the server.
            // ChangePassword then sets the new password, unlocks the login (true) and does not
            // require a change at next login (false).
            objLogin = new Login(GlobalObjects.gSvr, new string(szLoginName));
            objLogin.Refresh();
            objLogin.ChangePassword(new string(szPassword), true, false);

            return 0;
        }
        catch (Exception exSql)
        {
            // some error handling
            SQLServerDisconnectInMsqladm();
            SMOErrorHandler(exSql, 1);
            return 1;
        }
    }
    unsafe internal static int SQLServerDatabaseSetOwner(sbyte* szDatabaseName, sbyte* szOwner)
    {
        Database objDB = null;
        
        try
        {
            // Binds to the existing database by name and refreshes it before SetOwner makes the
            // given login the owner.
            objDB = new Database(GlobalObjects.gSvr, new string(szDatabaseName));
            objDB.Refresh();

            objDB.SetOwner(new string(szOwner));

            return 0;
        }
        catch (Exception exSql)
        {
            // some error handling
            SQLServerDisconnectInMsqladm();
            SMOErrorHandler(exSql, 1);
            return 1;
        }
    }
    /// <summary>
    /// Nothing here is caught, so an SMO failure reaches the caller without the shared connection
    /// being disconnected.
    /// </summary>
    unsafe internal static int SQLServerDatabaseRoleDoesExist(sbyte* szDatabaseName, sbyte* szDatabaseRoleName)
    {
        Database objDB = null;
        
        objDB = new Database(GlobalObjects.gSvr, new string(szDatabaseName));

        objDB.Refresh();
        objDB.Roles.Refresh();

        if (objDB.Roles.Contains(new string(szDatabaseRoleName)) == true)
        {
            return 1;
        }

        return 0;
    }
    unsafe internal static int SQLServerDatabaseRoleCreate(sbyte* szDatabaseName, sbyte* szDatabaseRoleName)
    {
        Database objDB = null;
        DatabaseRole objRole = null;
        
        try
        {
            objDB = new Database(GlobalObjects.gSvr, new string(szDatabaseName));
            objDB.Refresh();

            // The role is created inside the database that was refreshed just before.
            objRole = new DatabaseRole(objDB, new string(szDatabaseRoleName));
            objRole.Create();
            return 0;
        }
        catch (Exception exSql)
        {
            // some error handling
            SQLServerDisconnectInMsqladm();
            SMOErrorHandler(exSql, 1);
            return 1;
        }
    }
    unsafe internal static int SQLServerDatabaseRoleDelete(sbyte* szDatabaseName, sbyte* szDatabaseRoleName)
    {
        int iReturnCode = 0;
        DatabaseRole objRole = null;
        Database objDB = null;
        
        iReturnCode = 0;

        // Checking first means deleting a missing role does nothing and returns 0. An exception
        // thrown by the check is not caught here.
        if (SQLServerDatabaseRoleDoesExist(szDatabaseName, szDatabaseRoleName) != 0)
        {
            try
            {
                objDB = new Database(GlobalObjects.gSvr, new string(szDatabaseName));
                objDB.Refresh();
                
                objRole = new DatabaseRole(objDB, new string(szDatabaseRoleName));
                objRole.Refresh();

                objRole.Drop();
                iReturnCode = 0;
            }
            catch (Exception exSql)
            {
                // some error handling
                SQLServerDisconnectInMsqladm();
                SMOErrorHandler(exSql, 1);
                iReturnCode = 1;
            }
        }

        return iReturnCode;
    }
    unsafe internal static int SQLServerDatabaseUserDoesExist(sbyte* szDatabaseName, sbyte* szUserName)
    {
        Database objDB = new Database(GlobalObjects.gSvr, new string(szDatabaseName));

        objDB.Refresh();
        objDB.Users.Refresh();

        if (objDB.Users.Contains(new string(szUserName)) == true)
        {
            return 1;
        }

        return 0;
    }
    unsafe internal static int SQLServerDatabaseUserCreate(sbyte* szDatabaseName, sbyte* szUserName, sbyte* szLoginName, sbyte* szDatabaseRoleName)
    {
        Database objDB = null;
        User objUser = null;
        
        try
        {
            objDB = new Database(GlobalObjects.gSvr, new string(szDatabaseName));
            objDB.Refresh();

            objUser = new User(objDB, new string(szUserName));
            objUser.Login = new string(szLoginName);
            // The default schema is the login name, not the user name. For example, user "app"
            // mapped to login "applogin" gets default schema "applogin".
            objUser.DefaultSchema = new string(szLoginName);
            objUser.Create();

            // The user is refreshed after Create and then added to the role. If the role does not
            // exist, AddToRole throws and the method returns 1, but the user created on the line
            // above stays in the database.
            objUser.Refresh();
            objUser.AddToRole(new string(szDatabaseRoleName));
            return 0;
        }
        catch (Exception exSql)
        {
            // some error handling
            SQLServerDisconnectInMsqladm();
            SMOErrorHandler(exSql, 1);
            return 1;
        }
    }
    unsafe internal static int SQLServerDatabaseUserDelete(sbyte* szDatabaseName, sbyte* szUserName)
    {
        int iReturnCode = 0;
        User objUser = null;
        Database objDB = null;

        iReturnCode = 0;

        // Same pattern as role deletion: a missing user gives 0 with nothing dropped, and the
        // existence check is not guarded by the try.
        if (SQLServerDatabaseUserDoesExist(szDatabaseName, szUserName) != 0)
        {
            try
            {
                objDB = new Database(GlobalObjects.gSvr, new string(szDatabaseName));
                objDB.Refresh();
                
                objUser = new User(objDB, new string(szUserName));
                objUser.Refresh();

                objUser.Drop();
                iReturnCode = 0;
            }
            catch (Exception exSql)
            {
                // some error handling
                SQLServerDisconnectInMsqladm();
                SMOErrorHandler(exSql, 1);
                iReturnCode = 1;
            }
        }

        return iReturnCode;
    }
    internal static int SQLServerInit()
    {
        int iReturnCode;
        try
        {
            SQLServerInitInMsqladm();
            return 0;
        }
        catch (Exception e)
        {
            // Unlike the other failure paths, this one reports the error without calling
            // SQLServerDisconnectInMsqladm.
            SMOErrorHandler(e, 1);
            iReturnCode = 1;
        }

        return iReturnCode;
    }
}
